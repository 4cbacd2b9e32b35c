// Stand-in for Valheim's Player and PlayerController (game stand-in; see README).
// The controller reads the host's keyboard each fixed step and hands it to Player.SetControls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    /// <summary>What the last SetControls call received (after any patch changed its arguments).</summary>
    public bool m_lastAttack, m_lastAttackHold, m_lastSecondaryAttack, m_lastSecondaryAttackHold, m_lastJump, m_lastDodge;

    private Piece m_hoveringPiece;
    private IDoodadController m_doodadController;
    private long m_playerID;
    private string m_playerName = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this))
        {
            m_localPlayer = null;
        }
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    /// <summary>Names the player; kept in the ZDO ("playerID", "playerName") when the view is valid.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", m_playerName);
        }
    }

    public long GetPlayerID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", m_playerID) : m_playerID;
    }

    public string GetPlayerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", m_playerName) : m_playerName;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float closestDistance = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < closestDistance)
            {
                closest = player;
                closestDistance = distance;
            }
        }

        return closest;
    }

    /// <summary>Shows the message on the hud when this is the local player.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (ReferenceEquals(this, m_localPlayer) && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    /// <summary>Uses the first Interactable on the object or its parents.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
        {
            foreach (MonoBehaviour behaviour in t.GetComponents<MonoBehaviour>())
            {
                if (behaviour != null && behaviour is Interactable interactable)
                {
                    return interactable.Interact(this, hold, alt);
                }
            }
        }

        return false;
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
        m_moveDir = Vector3.zero;
    }

    public IDoodadController GetDoodadController()
    {
        return m_doodadController;
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid())
        {
            controller.OnUseStop(this);
        }
    }

    /// <summary>
    /// The player's input for this step. While a doodad controller is set the input goes to it and
    /// the player does not move; otherwise movedir (x right, z forward, in the player's frame) moves it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_lastAttack = attack;
        m_lastAttackHold = attackHold;
        m_lastSecondaryAttack = secondaryAttack;
        m_lastSecondaryAttackHold = secondaryAttackHold;
        m_lastJump = jump;
        m_lastDodge = dodge;

        if (m_doodadController != null && !m_doodadController.IsValid())
        {
            m_doodadController = null;
        }

        m_moveDir = Vector3.zero;
        m_run = false;
        if (m_doodadController != null)
        {
            m_doodadController.ApplyControlls(movedir, transform.forward, run, autoRun, block);
            return;
        }

        if (IsDead() || IsAttached())
        {
            return;
        }

        Vector3 forward = transform.forward;
        forward.y = 0f;
        Vector3 right = transform.right;
        right.y = 0f;
        m_moveDir = forward.normalized * movedir.z + right.normalized * movedir.x;
        if (m_moveDir.magnitude > 1f)
        {
            m_moveDir = m_moveDir.normalized;
        }
        m_run = run;
        if (jump && m_body != null && !m_body.isKinematic && IsOnGround())
        {
            Vector3 velocity = m_body.linearVelocity;
            velocity.y = m_jumpForce;
            m_body.linearVelocity = velocity;
        }
    }

    /// <summary>
    /// The game's removal of the hovered piece: allowed by the ward and the piece, destroyed through
    /// ZNetScene as it is (no ownership claim, so another peer's piece keeps its ZDO).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece == null || !piece.m_canBeRemoved || !PrivateArea.CheckAccess(piece.transform.position))
        {
            return false;
        }

        m_hoveringPiece = null;
        if (ZNetScene.instance != null && piece.GetComponent<ZNetView>() != null)
        {
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        else
        {
            Object.Destroy(piece.gameObject);
        }

        return true;
    }
}

/// <summary>The local player's keyboard: W/S/A/D move, Space jump, LeftShift run.</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void FixedUpdate()
    {
        if (m_character == null || !ReferenceEquals(m_character, Player.m_localPlayer))
        {
            return;
        }

        Vector3 movedir = Vector3.zero;
        movedir.z += Input.GetKey(KeyCode.W) ? 1f : 0f;
        movedir.z -= Input.GetKey(KeyCode.S) ? 1f : 0f;
        movedir.x += Input.GetKey(KeyCode.D) ? 1f : 0f;
        movedir.x -= Input.GetKey(KeyCode.A) ? 1f : 0f;
        bool jump = Input.GetKey(KeyCode.Space);
        bool run = Input.GetKey(KeyCode.LeftShift);
        m_character.SetControls(movedir, false, false, false, false, false, false, jump, false, run, false, false);
    }
}
