/*
 * Runs a list of buttons as one radio group. Select stores the index, tints the chosen button blue
 * and every other grey, and calls OnSelect only when notify is true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
/// <summary>Two (or N) mutually-exclusive buttons that tint together like a radio group.</summary>
public sealed class Segmented : MonoBehaviour
{
    public readonly List<Button> Buttons = new List<Button>();
    /// <summary>
    /// -1 means nothing is chosen until the first Select; an index outside the list leaves every
    /// button grey.
    /// </summary>
    public int Selected { get; private set; } = -1;
    public Action<int> OnSelect;

    public void Select(int index, bool notify)
    {
        Selected = index;
        for (int i = 0; i < Buttons.Count; i++)
        {
            bool on = i == index;
            UIKit.SetButtonColors(Buttons[i], on ? UIKit.Blue : UIKit.Grey,
                on ? UIKit.BlueDark : UIKit.GreyDark);
        }
        if (notify)
        {
            OnSelect?.Invoke(index);
        }
    }

    public void SetInteractable(bool interactable)
    {
        foreach (Button b in Buttons)
        {
            b.interactable = interactable;
        }
    }
}
}
