/*
 * Holds one step of a branching event script: text, media, face and routing names, plus resolved
 * links. A node continues either through the single link set by SetNext or through its options,
 * and IsEnd is true only when it has neither.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

/// <summary>
/// EventNode Data Model
/// </summary>
public class EventNode
{
    public string name; 

    public string message;

    public string command;

    public string music;

    public string sound;

    public string background;

    public string preloadCG;
    public string cg;
    public string tag;

    public int faceID = -1;

    public string param = string.Empty;

    public List<EventNodeOption> option;

    public string to;
    public string femaleTo;
    public string maleTo;

    private EventNode next = null;

    public EventNode()
    {
        this.faceID = -1;
    }

    public EventNode(string n, string msg, int fid)
    {
        this.name = n;
        this.message = msg;
        this.faceID = fid;
    }

    public void SetNext(EventNode node)
    {
        this.next = node;
    }

    /// <summary>
    /// A negative index follows the direct link, and a valid option index returns that option's
    /// next; for example, index 2 with two options logs an error and returns null.
    /// </summary>
    public EventNode Next( int index = -1)
    {
        if (index < 0)
        {
            return next;
        }

        if (option != null && index < option.Count)
        {
            return option[index].next;
        }

        Debug.LogError("unknown index:" + index);

        return null;
    }

    public bool IsEnd()
    {
        return (this.next == null && (this.option == null || this.option.Count == 0));
    }
}
