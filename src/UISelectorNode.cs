/*
 * Links a grid card to the UISelector that owns it, passing hold and select events up the
 * transform hierarchy to that selector's callbacks. The card reference is filled in Awake and
 * refilled on demand if it is missing.
 */
using UnityEngine;
using System;

public class UISelectorNode : MonoBehaviour {

	public BaseCard card;

    public void Setup(ObjectType nodeType, int nodeId) {
        card.Setup(nodeType, nodeId);
    }

    public BaseCard GetCard() {
        if (card == null) {
            card = GetComponent<BaseCard>();
        }
        return card;
    }

    /// <summary>
    /// as yields null for a card of another type, so callers get null rather than an exception.
    /// </summary>
    public T GetCard<T>() where T : BaseCard {
        if (card == null) {
            card = GetComponent<BaseCard>();
        }
        try {
            return card as T;
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Searches up from this node's own transform to the first UISelector and prefers its OnHold,
    /// falling back to OnSelect when OnHold is not set.
    /// </summary>
    public void Hold() {
        Transform currentTrans = transform;
        UISelector selector = null;
        while (currentTrans != null) {
            selector = currentTrans.GetComponent<UISelector>();
            if (selector != null || currentTrans .parent == null) {
                break;
            }
            currentTrans = currentTrans.parent;
        }
        if (selector != null) {
            if (selector.OnHold != null) {
                selector.OnHold(this);
            } else {
                selector.OnSelect(this);
            }
        }
    }

    public void Select() {
        // The search starts at the parent, and recusive checks that transform's parent, so the
        // node's direct parent is never checked: in node → grid → selector it is the selector that
        // is found.
        recusive(gameObject.transform.parent);
    }

    void   recusive(Transform obj)
    {
        // Stops without a call at the top of the hierarchy, so a node with no selector above it
        // does nothing.
        if(obj == null || obj.parent == null)
        {
            return;
        }
        GameObject topGO = obj.parent.gameObject;
        UISelector selector = topGO.GetComponent<UISelector>();
        if(selector != null)
        {
            selector.OnSelect(this);
        }
        else if(obj.parent != null)
        {
            recusive(obj.parent);
        }
    }


    void Awake() {
        card = GetComponent<BaseCard>();
    }
}
