// Stand-in for the game: a feast piece, whose visible parts depend on how full it is.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Feast : MonoBehaviour
{
    /// <summary>One fill level: m_onAboveEquals shows at or above m_threshold, m_onBelow below it.</summary>
    [Serializable]
    public class FeastLevel
    {
        public GameObject m_onAboveEquals;
        public GameObject m_onBelow;
        public float m_threshold;
        public float m_thresholdBelowMax;
    }

    public ItemDrop m_foodItem;
    public List<FeastLevel> m_feastParts = new List<FeastLevel>();
}
