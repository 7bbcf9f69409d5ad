// Stand-in for the game's own classes that the plugin patches and reads: build pieces, their wear
// and the scene that registers the prefabs. Only what the plugin uses, with plain rain wear.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Flags]
    public enum PieceUsage
    {
        Roof = 1,
        StairLadder = 2,
    }

    public enum ComfortGroup
    {
        None,
        Fire,
    }

    public PieceUsage m_usage;
    public ComfortGroup m_comfortGroup;
    public bool m_notOnWood;
    public bool m_groundOnly;
    public bool m_groundPiece;
}

public class WearNTear : MonoBehaviour
{
    public bool m_noSupportWear;
    public float m_health = 100f;
    private Piece m_piece;
    private float m_rainTimer;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
    }

    /// <summary>The piece stands in the rain: once a full minute has passed since the last rain
    /// tick, it loses some health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (time - m_rainTimer >= 60f)
        {
            m_rainTimer = time;
            m_health -= 5f;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
    }
}

public class Fireplace : MonoBehaviour
{
}

public class Smelter : MonoBehaviour
{
}
