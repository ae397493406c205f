/*
 * Runs a list of timed tweens on a UI Graphic. Each frame, every node either waits for its start
 * time, blends part of the way toward its target, or is removed once it finishes or has an invalid
 * time range. When no node remains active, the component disables itself.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Ccg;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

public class XAnimator : MonoBehaviour
{
    public enum NodeType
    {
        UIColor,
        Position,
    }

    [Serializable]
    public class Node
    {
        public NodeType type;
        public float timeStart;
        public float timeEnd;
        public Color color;
        public Vector3 vector3;
    }

    public List<Node> Nodes = new List<Node>();

    public void Update()
    {
        bool bAnyActive = false;
        // ii is advanced inside updateNode and not here, because a removal shifts the next node
        // into the current index.
        for (int ii = 0; ii < Nodes.Count;)
        {
            if (updateNode(Nodes[ii], ref ii))
            {
                bAnyActive = true;
            }
        }

        if (!bAnyActive)
        {
            this.enabled = false;
        }
    }

    bool updateNode(Node node, ref int ii)
    {
        if (!XDebug.Verify(node.timeEnd >= node.timeStart))
        {
            Nodes.RemoveAt(ii);
            return false;
        }

        // A node that has not started still counts as active, which keeps the component enabled
        // until it runs.
        if (Time.time < node.timeStart)
        {
            ++ii;
            return true;
        }

        // Adding deltaTime back gives the time left as of the previous frame. Example: timeEnd 2,
        // time 1.5, delta 0.1 gives remaining 0.6 and tt 0.167. Blending from the current value by
        // this fraction each frame reaches the target at timeEnd.
        float remaining = node.timeEnd - Time.time + Time.deltaTime;
        float tt = remaining > 0 ? XMath.Clamp(Time.deltaTime / remaining, 0, 1) : 1;

        switch (node.type)
        {
            case NodeType.UIColor:
                updateUiColor(node.color, tt);
                break;

            case NodeType.Position:
                break;
        }

        if (tt >= 1)
        {
            Nodes.RemoveAt(ii);
            return false;
        }
        ++ii;
        return true;
    }

    void updateUiColor(Color color, float tt)
    {
        Graphic graphic = GetComponent<Graphic>();
        if (XDebug.Verify(graphic != null))
        {
            color = Color.Lerp(graphic.color, color, tt);

            TouchableGraphic tg = graphic as TouchableGraphic;
            if (tg != null)
            {
                // Visible switches off only as alpha first reaches 0, and switches back on as soon
                // as alpha rises above 0.
                if (color.a == 0 && graphic.color.a > 0)
                {
                    tg.Visible = false;
                }
                else if (color.a > 0 && !tg.Visible)
                {
                    tg.Visible = true;
                }
            }

            TouchableImage ti = graphic as TouchableImage;
            if (ti != null)
            {
                if (color.a == 0 && graphic.color.a > 0)
                {
                    ti.Visible = false;
                }
                else if (color.a > 0 && !ti.Visible)
                {
                    ti.Visible = true;
                }
            }
            graphic.color = color;
        }
    }
}
