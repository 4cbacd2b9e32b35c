// Stand-in for Valheim's small shared classes: EffectList, CharacterDrop, ZSyncTransform, Floating,
// ImpactEffect (game stand-in; see README).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A set of effect prefabs (sounds, particles) spawned together.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates each enabled prefab at the pose.</summary>
    public void Create(Vector3 basePos, Quaternion baseRot)
    {
        foreach (EffectData effect in m_effectPrefabs ?? new EffectData[0])
        {
            if (effect != null && effect.m_enabled && effect.m_prefab != null)
            {
                UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            }
        }
    }
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    /// <summary>Drops are not rebuilt (combat isn't); the list is what the prefab carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

/// <summary>Keeps the ZDO's pose up to date with the owner's transform.</summary>
public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void LateUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().SetPosition(transform.position);
            m_nview.GetZDO().SetRotation(transform.rotation);
        }
    }
}

/// <summary>Makes an object float on water (there is no water in the stand-in).</summary>
public class Floating : MonoBehaviour
{
}

/// <summary>Plays effects when an object hits something (there are no collisions in the stand-in).</summary>
public class ImpactEffect : MonoBehaviour
{
}
