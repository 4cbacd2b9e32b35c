// Stand-in for Valheim's character classes Character and Humanoid (game stand-in; see README).
// Movement is plain: the move direction times the speed; the ground is the ZoneSystem's height.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>
    /// Only three factions exist in this stub, while the game's Character.Faction also has the
    /// undead, demon, other biome monster and boss factions.
    /// </summary>
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_flying;
    public float m_speed = 2f;
    public float m_runSpeed = 4f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_flyTurnSpeed = 12f;
    /// <summary>
    /// m_acceleration, m_jumpForce and the fly speeds are never read here: UpdateMotion sets the
    /// full walk or run speed at once. The game's Character accelerates toward the target speed,
    /// jumps and flies.
    /// </summary>
    public float m_acceleration = 1f;
    public float m_jumpForce = 8f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Vector3 m_moveDir;
    protected bool m_run;

    private int m_level = 1;
    private bool m_tamed;
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private bool m_attachGravity;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
        if (m_nview != null)
        {
            m_nview.Register<bool>("SetTamed", RPC_SetTamed);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_level = m_nview.GetZDO().GetInt("level", m_level);
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void FixedUpdate()
    {
        if (m_attached)
        {
            UpdateAttach();
            return;
        }

        if ((m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())))
        {
            return;
        }

        UpdateMotion();
    }

    private void LateUpdate()
    {
        if (m_attached)
        {
            UpdateAttach();
        }
    }

    /// <summary>The owner's motion: horizontal velocity from the move direction, vertical kept; still on the ground, the body sleeps.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion()
    {
        if (m_body == null || m_body.isKinematic)
        {
            return;
        }

        Vector3 velocity = m_body.linearVelocity;
        float speed = m_run ? m_runSpeed : m_speed;
        velocity.x = m_moveDir.x * speed;
        velocity.z = m_moveDir.z * speed;
        if (IsOnGround())
        {
            Vector3 position = transform.position;
            position.y = ZoneSystem.instance.GetGroundHeight(position);
            transform.position = position;
            velocity.y = Mathf.Max(0f, velocity.y);
            if (velocity == Vector3.zero)
            {
                m_body.Sleep();
                return;
            }
        }

        m_body.linearVelocity = velocity;
    }

    /// <summary>At or below the ground height (the terrain stands in for collision).</summary>
    protected bool IsOnGround()
    {
        return ZoneSystem.instance != null && transform.position.y <= ZoneSystem.instance.GetGroundHeight(transform.position) + 0.05f;
    }

    private void UpdateAttach()
    {
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }

        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body != null && !m_body.isKinematic)
        {
            m_body.linearVelocity = Vector3.zero;
        }
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public Vector3 GetVelocity()
    {
        return m_body != null ? m_body.linearVelocity : Vector3.zero;
    }

    public int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", m_level) : m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("level", level);
        }
    }

    public bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("tamed", m_tamed) : m_tamed;
    }

    /// <summary>The owner writes "tamed" to the ZDO; another peer asks the owner by RPC.</summary>
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("tamed", tamed);
        }
        else
        {
            m_nview.InvokeRPC("SetTamed", tamed);
        }
    }

    private void RPC_SetTamed(long sender, bool tamed)
    {
        m_tamed = tamed;
        m_nview.GetZDO().Set("tamed", tamed);
    }

    /// <summary>Combat is not rebuilt: a character is dead once its ZDO's "health" is 0 or less.</summary>
    public bool IsDead()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("health", 1f) <= 0f;
    }

    /// <summary>Sits the character on the attach point: it moves with the point each step until AttachStop.</summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached)
        {
            AttachStop();
        }

        // colliderRoot, hideWeapons, isBed, onShip, attachAnimation and cameraPos are ignored in
        // this stub. The game's Character uses them for the sitting animation, hiding weapons and
        // collision with the seat.
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_moveDir = Vector3.zero;
        if (m_body != null)
        {
            m_attachGravity = m_body.useGravity;
            m_body.useGravity = false;
        }

        UpdateAttach();
    }

    /// <summary>Leaves the attach point: placed at the point plus the detach offset.</summary>
    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }

        m_attached = false;
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.position + m_detachOffset;
        }

        m_attachPoint = null;
        if (m_body != null)
        {
            m_body.useGravity = m_attachGravity;
            if (!m_body.isKinematic)
            {
                m_body.linearVelocity = Vector3.zero;
            }
        }
    }

    public bool IsAttached()
    {
        return m_attached;
    }
}

public class Humanoid : Character
{
    /// <summary>
    /// m_defaultItems is never given out in this stub. The game's Humanoid adds and equips these
    /// items when the character spawns.
    /// </summary>
    public GameObject[] m_defaultItems = new GameObject[0];

    protected Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}
