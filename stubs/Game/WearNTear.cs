// Stand-in for the game: a built piece's health, registered and saved on its ZDO when the piece wakes.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;
    private ZNetView m_nview;

    /// <summary>Every piece that has woken and is not destroyed.</summary>
    public static List<WearNTear> GetAllInstances()
    {
        return s_allInstances;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }
}
