// Stand-in for Valheim's creature AI and taming classes: BaseAI, MonsterAI, Tameable, Procreation
// (game stand-in; see README). Plain behaviour only: idle sounds, eating the food it searches for,
// walking after its follow target; no combat, no taming progress, no breeding rules.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// m_randomFly, m_randomMoveRange, m_viewRange, m_viewAngle, m_hearRange and m_alertedEffects
    /// are never read in this stub, unlike the game's BaseAI, which uses them for wandering, seeing
    /// and hearing targets and reacting when alerted. Here a creature only plays idle sounds and
    /// moves where MonsterAI sends it.
    /// </summary>
    public bool m_randomFly;
    public float m_randomMoveRange = 20f;
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;

    protected Character m_character;
    protected ZNetView m_nview;

    private float m_idleSoundTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>The owner runs the AI; an object without a view runs it locally.</summary>
    protected bool IsAIOwner()
    {
        return m_nview == null || (m_nview.IsValid() && m_nview.IsOwner());
    }

    protected virtual void FixedUpdate()
    {
        if (!IsAIOwner() || (m_character != null && m_character.IsDead()))
        {
            return;
        }

        m_idleSoundTimer += Time.fixedDeltaTime;
        if (m_idleSoundTimer >= m_idleSoundInterval)
        {
            m_idleSoundTimer = 0f;
            if (!IsAlerted() && UnityEngine.Random.value <= m_idleSoundChance)
            {
                m_idleSound.Create(transform.position, transform.rotation);
            }
        }
    }

    /// <summary>The alert state (ZDO "alert"); nothing in the stand-in alerts a creature (no combat).</summary>
    public bool IsAlerted()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("alert");
    }
}

public class MonsterAI : BaseAI
{
    private const float FollowDistance = 3f;

    /// <summary>
    /// None of these alert, flee, hunt, intercept or chase settings is read in this stub, unlike
    /// the game's MonsterAI, which uses them to pick, chase and flee from targets. Setting them
    /// changes nothing here.
    /// </summary>
    public float m_alertRange = 9999f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_interceptTimeMax;
    public float m_interceptTimeMin;
    public float m_maxChaseDistance;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;

    private GameObject m_follow;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>Searches food while hungry, walks to it and eats it; otherwise walks after the follow target.</summary>
    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_character == null || !IsAIOwner() || m_character.IsDead())
        {
            return;
        }

        Tameable tameable = GetComponent<Tameable>();
        m_consumeSearchTimer += Time.fixedDeltaTime;
        if (m_consumeSearchTimer >= m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            if (tameable == null || tameable.IsHungry())
            {
                m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
            }
        }

        Vector3 moveDir = Vector3.zero;
        if (m_consumeTarget != null)
        {
            Vector3 offset = m_consumeTarget.transform.position - transform.position;
            offset.y = 0f;
            if (offset.magnitude <= m_consumeRange)
            {
                ConsumeTarget(tameable);
            }
            else
            {
                moveDir = offset.normalized;
            }
        }
        else if (m_follow != null && !m_character.m_flying)
        {
            Vector3 offset = m_follow.transform.position - transform.position;
            offset.y = 0f;
            if (offset.magnitude > FollowDistance)
            {
                moveDir = offset.normalized;
            }
        }

        m_character.SetMoveDir(moveDir);
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        foreach (ItemDrop consumeItem in m_consumeItems)
        {
            if (consumeItem != null && item != null && consumeItem.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The closest ItemDrop on the "item" layer within range that is one of the consume items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop closest = null;
        float closestDistance = float.MaxValue;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, maxRange, LayerMask.GetMask("item")))
        {
            ItemDrop item = collider.attachedRigidbody != null
                ? collider.attachedRigidbody.GetComponent<ItemDrop>()
                : collider.GetComponentInParent<ItemDrop>();
            if (item == null || !CanConsume(item.m_itemData))
            {
                continue;
            }

            ZNetView view = item.GetComponent<ZNetView>();
            if (view != null && !view.IsValid())
            {
                continue;
            }

            float distance = Vector3.Distance(item.transform.position, transform.position);
            if (distance < closestDistance)
            {
                closest = item;
                closestDistance = distance;
            }
        }

        return closest;
    }

    private void ConsumeTarget(Tameable tameable)
    {
        ItemDrop item = m_consumeTarget;
        m_consumeTarget = null;
        ZNetView view = item.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.ClaimOwnership();
            view.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(item.gameObject);
        }

        if (tameable != null)
        {
            tameable.OnConsumedItem(item);
        }
    }
}

/// <summary>
/// A creature that can be tamed. State lives in the ZDO: "tamed" (on the Character), "TameTimeLeft"
/// (seconds of taming left) and "TameLastFeeding" (game-time ticks of the last meal).
/// </summary>
public class Tameable : MonoBehaviour, Interactable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();

    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null)
        {
            m_nview.Register<ZDOID, bool>("Command", RPC_Command);
        }
    }

    /// <summary>
    /// Time.time counts seconds since this process started, so TameLastFeeding is local play time
    /// in ticks. The game's Tameable stamps feedings with ZNet's network time instead. A value
    /// written in another session or by another peer does not line up with this clock.
    /// </summary>
    private static long Now()
    {
        return (long)((double)Time.time * TimeSpan.TicksPerSecond);
    }

    private bool IsTamed()
    {
        return m_character != null && m_character.IsTamed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        // The status and key hints are fixed English text in this stub, while the game's Tameable
        // builds them from localization tokens.
        string text = GetHoverName();
        if (IsTamed())
        {
            text += IsHungry() ? " ( Tame, Hungry )" : " ( Tame, Happy )";
            text += "\n[<color=yellow><b>E</b></color>] Pet";
            if (m_commandable)
            {
                text += "\n[<color=yellow><b>Shift+E</b></color>] Follow/Stay";
            }
        }
        else if (GetTameness() > 0f)
        {
            text += " ( Taming " + Mathf.RoundToInt(GetTameness() * 100f) + "%, " + (IsHungry() ? "Hungry" : "Happy") + " )";
        }

        return text;
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_character != null ? m_character.m_name : gameObject.name);
    }

    /// <summary>E pets a tamed creature; alt (Shift+E) toggles follow when it is commandable.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed())
        {
            return false;
        }

        if (alt && m_commandable)
        {
            Command(user);
            return true;
        }

        m_petEffect.Create(transform.position, transform.rotation);
        if (user is Player player)
        {
            player.Message(MessageHud.MessageType.Center, GetHoverName() + " loves you");
        }

        return true;
    }

    /// <summary>Tames the creature (the owner's act): "tamed" set, taming time used up, tamed effect played.</summary>
    public void Tame()
    {
        if (m_character == null || IsTamed() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }

        m_character.SetTamed(true);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("TameTimeLeft", 0f);
        }

        m_tamedEffect.Create(transform.position, transform.rotation);
    }

    /// <summary>0..1: the share of the taming time already done.</summary>
    public float GetTameness()
    {
        float timeLeft = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("TameTimeLeft", m_tamingTime) : m_tamingTime;
        return m_tamingTime > 0f ? 1f - Mathf.Clamp01(timeLeft / m_tamingTime) : 1f;
    }

    /// <summary>Hungry unless it ate within the last m_fedDuration seconds (a creature that never ate is hungry).</summary>
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return true;
        }

        long lastFeeding = m_nview.GetZDO().GetLong("TameLastFeeding", -1L);
        return lastFeeding < 0L || Now() - lastFeeding > (long)((double)m_fedDuration * TimeSpan.TicksPerSecond);
    }

    /// <summary>Called by the AI when the creature eats: fed from now, soothe effect.</summary>
    internal void OnConsumedItem(ItemDrop item)
    {
        m_sootheEffect.Create(transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("TameLastFeeding", Now());
        }
    }

    /// <summary>A tamed, commandable creature follows the user, or stays if it already followed them.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (user == null || !m_commandable || !IsTamed())
        {
            return;
        }

        ZNetView userView = user.GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && userView != null && userView.IsValid())
        {
            m_nview.InvokeRPC("Command", userView.GetZDO().m_uid, message);
        }
        else
        {
            ToggleFollow(user, message);
        }
    }

    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(characterID) : null;
        Humanoid user = go != null ? go.GetComponent<Humanoid>() : null;
        if (user != null)
        {
            ToggleFollow(user, message);
        }
    }

    private void ToggleFollow(Humanoid user, bool message)
    {
        if (m_monsterAI == null)
        {
            return;
        }

        bool stay = m_monsterAI.GetFollowTarget() == user.gameObject;
        m_monsterAI.SetFollowTarget(stay ? null : user.gameObject);
        if (message && user is Player player)
        {
            player.Message(MessageHud.MessageType.Center, GetHoverName() + (stay ? " stays" : " follows you"));
        }
    }
}

/// <summary>Breeding settings of a tamed creature; the breeding rules themselves are not part of the stand-in.</summary>
public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_loveEffects = new EffectList();
}
