// Stand-in for the game's own classes, which can't be had here: only the members that the plug-in,
// ESP's replacement and the example call. The placement update does just the game's manual snap
// step, Q/E over the ghost piece's snap points; the HUD is a line on the console.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool IsDead()
    {
        return false;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    // the picked snap point of the ghost, -1 for the automatic choice
    private int m_manualSnapPoint = -1;

    public GameObject m_placementGhost;

    public bool InPlaceMode()
    {
        return m_placementGhost != null;
    }

    /// <summary>
    /// The frame's placement update: E steps the picked snap point forward, Q back, over the
    /// points that the ghost piece offers.
    /// </summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!InPlaceMode())
        {
            return;
        }
        List<Transform> points = new List<Transform>();
        m_placementGhost.GetComponent<Piece>().GetSnapPoints(points);
        int step = Input.GetKeyDown(KeyCode.E) ? 1 : Input.GetKeyDown(KeyCode.Q) ? -1 : 0;
        if (step != 0 && points.Count > 0)
        {
            int next = m_manualSnapPoint + step;
            m_manualSnapPoint = next < 0 ? points.Count - 1 : next % points.Count;
        }
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon)
    {
        Console.WriteLine("HUD " + type + ": " + msg);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Piece : MonoBehaviour
{
    /// <summary>
    /// Adds the piece's snap points, its children tagged "snappoint", in their order.
    /// </summary>
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.gameObject.tag == "snappoint")
            {
                points.Add(child);
            }
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        return gameObject.name.Replace("(Clone)", "");
    }
}
