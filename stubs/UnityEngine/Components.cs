// Stand-in for Unity's Component, Behaviour and MonoBehaviour (with coroutines)
// (engine stand-in; see README).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.m_transform;

        internal override string GetName() => m_gameObject != null ? m_gameObject.name : m_name;

        internal override void SetName(string value)
        {
            if (m_gameObject != null)
            {
                m_gameObject.name = value;
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }

                m_enabled = value;
                if (this is MonoBehaviour behaviour && m_gameObject != null)
                {
                    Engine.RefreshBehaviour(behaviour);
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.Live;
    }

    /// <summary>
    /// Scripts. The engine calls their Awake/OnEnable/Start/Update/FixedUpdate/LateUpdate/OnDisable/
    /// OnDestroy methods, of any visibility, found along the class chain (see Engine).
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
        /// <summary>OnEnable has run and OnDisable has not run since.</summary>
        [NonSerialized] internal bool m_live;
        [NonSerialized] internal bool m_started;
        [NonSerialized] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }

            if (m_gameObject == null || !m_gameObject.Live)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }

            Coroutine coroutine = new Coroutine(this, routine);
            m_coroutines.Add(coroutine);
            Engine.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        /// <summary>
        /// This is internal here, while Unity's StopAllCoroutines is public.
        /// </summary>
        internal void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in m_coroutines.ToArray())
            {
                coroutine.Stop();
            }
        }
    }

    /// <summary>Resumes the coroutine once this much game time (Time.time) has passed.</summary>
    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>A running coroutine. yield return null waits for the next frame, WaitForSeconds for game time.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;
        internal bool m_done;
        private int m_resumeFrame;
        private float m_resumeTime = -1f;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }

        internal bool Due => m_resumeTime >= 0f ? Time.time >= m_resumeTime : Time.frameCount >= m_resumeFrame;

        internal void Stop()
        {
            m_done = true;
            m_owner.m_coroutines.Remove(this);
            Engine.Coroutines.Remove(this);
        }

        /// <summary>Runs the routine up to its next yield.</summary>
        internal void Step()
        {
            m_resumeTime = -1f;
            bool moved;
            try
            {
                moved = m_routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Stop();
                return;
            }

            if (m_done)
            {
                return;
            }

            if (!moved)
            {
                Stop();
            }
            else if (m_routine.Current is WaitForSeconds wait)
            {
                m_resumeTime = Time.time + wait.m_Seconds;
            }
            else
            {
                // Any other yielded value, including a nested Coroutine or IEnumerator, waits just
                // one frame here, whereas Unity waits until a yielded coroutine has finished.
                m_resumeFrame = Time.frameCount + 1;
            }
        }
    }
}
