using UnityEngine;
using UnityEngine.EventSystems;

namespace Jalnolor.Ui;

/// <summary>
/// Sits on a widget with a tip and tells <see cref="Tooltips"/> when the pointer comes and goes.
/// </summary>
internal sealed class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>What the tip says; empty shows nothing.</summary>
    internal string Text;

    /// <summary>The node the tip explains, so the strip is placed against it.</summary>
    internal Node Node;

    public void OnPointerEnter(PointerEventData eventData) => Tooltips.Enter(this);
    public void OnPointerExit(PointerEventData eventData) => Tooltips.Exit(this);

    // A pooled widget takes its tip down with it.
    private void OnDisable() => Tooltips.Exit(this);
}
