// The host's part of the engine stand-in (see README): the entry that advances time and the frame
// loop and presses keys. The project's code never calls it; the example host and the tests do.
namespace UnityEngine
{
    public static class EngineHost
    {
        private static bool s_inFrame;

        /// <summary>
        /// One frame: time advances by deltaTime; due fixed steps run (FixedUpdate, then the physics
        /// step, every Time.fixedDeltaTime of game time); pending Start; Update; coroutines resume;
        /// animators advance; LateUpdate; Destroy calls of the frame take effect; key down/up
        /// flags clear.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            if (s_inFrame)
            {
                return;
            }

            s_inFrame = true;
            try
            {
                Time.s_frameCount++;
                Time.s_time += deltaTime;
                Time.s_deltaTime = deltaTime;
                Engine.RunStarts();

                while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-6)
                {
                    Time.s_fixedTime += Time.fixedDeltaTime;
                    double frameTime = Time.s_time;
                    Time.s_time = Time.s_fixedTime;
                    Time.s_deltaTime = Time.fixedDeltaTime;
                    Engine.RunMessage("FixedUpdate");
                    Physics.Step(Time.fixedDeltaTime);
                    Time.s_time = frameTime;
                    Time.s_deltaTime = deltaTime;
                }

                Engine.RunStarts();
                Engine.RunMessage("Update");
                Engine.ResumeCoroutines();
                Animator.AdvanceAll(deltaTime);
                Engine.RunMessage("LateUpdate");
                Engine.RunPendingDestroys();
                Input.EndFrame();
            }
            finally
            {
                s_inFrame = false;
            }
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                Frame(deltaTime);
            }
        }

        public static void RunSeconds(float seconds, float deltaTime = 1f / 60f)
        {
            double end = Time.s_time + seconds - deltaTime * 0.5;
            while (Time.s_time < end)
            {
                Frame(deltaTime);
            }
        }

        public static void PressKey(KeyCode key) => Input.Press(key);

        public static void ReleaseKey(KeyCode key) => Input.Release(key);

        public static void ReleaseAllKeys() => Input.ReleaseAll();
    }
}
