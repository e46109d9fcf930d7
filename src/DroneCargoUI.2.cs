/*
 * Builds a four-slot drone cargo window by cloning the game's native belt bag panel, stripping its
 * behaviour and rewiring its controls, then keeps that window in step with the drone's cargo. The
 * constructor copies the panel under the same canvas and hides the copied native slots and icons.
 * It then adds a centred grid of four fresh slots whose buttons call Click and whose pointer-down
 * triggers call BeginDrag. Tick drives the rest: it snapshots the cargo ids that Click and
 * BeginDrag index into, refreshes icons and text, shows the window from the frame after
 * construction and ends drags on mouse release. Storing, taking and closing go through the
 * constructor's callbacks, and Dispose destroys the whole hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UtilityDrone;

internal sealed class DroneCargoUI : IDisposable
{
    private readonly Plugin plugin;
    /// <summary>
    /// Called with no arguments when an empty slot, one whose index is at or past the cargo count,
    /// is clicked.
    /// </summary>
    private readonly Action store;
    private readonly Action close;
    /// <summary>
    /// Receives the cargo id of a clicked slot, or of a drag released outside the panel or within 5
    /// pixels of where it started.
    /// </summary>
    private readonly Action<ulong> take;
    private readonly GameObject root;
    private readonly GameObject panel;
    /// <summary>
    /// Indexed in step with the four grid slots; entry i shows the cargo at position i in items.
    /// </summary>
    private readonly Image[] icons = new Image[4];
    private readonly GameObject[] slots = new GameObject[4];
    /// <summary>
    /// Stays null when the native UI has no grab cursor image, so every use is guarded.
    /// </summary>
    private readonly Image draggingIcon;
    /// <summary>
    /// Frame number at construction; Tick keeps root hidden until a later frame.
    /// </summary>
    private readonly int createdFrame;
    private TMP_Text capacityText;
    /// <summary>
    /// Snapshot of cargo ids from the last Tick; slot i maps to items[i], and indices at or past
    /// its length are empty slots.
    /// </summary>
    private ulong[] items = Array.Empty<ulong>();
    /// <summary>
    /// ulong.MaxValue marks that no drag is in progress; any other value is the id being dragged.
    /// </summary>
    private ulong dragging = ulong.MaxValue;
    /// <summary>
    /// Screen position at pointer-down, compared on release to tell a click from a drag.
    /// </summary>
    private Vector2 dragStart;

    internal DroneCargoUI(Plugin plugin, Action store, Action<ulong> take, Action close) {
        this.plugin = plugin;
        this.store = store;
        this.take = take;
        this.close = close;
        // Takes the first native bag UI that has a panel, inactive ones included; the whole window
        // is built as a copy of it.
        var source = UnityEngine.Object.FindObjectsOfType<BeltBagInventoryUI>(true)
            .FirstOrDefault(ui => ui && ui.panel);
        if (!source) throw new InvalidOperationException("Native belt bag UI is unavailable.");

        // Starts inactive so the clone is not shown before Tick activates it.
        root = new GameObject("Drone cargo native bag UI", typeof(RectTransform));
        root.SetActive(false);
        var canvas = source.panel.GetComponentInParent<Canvas>(true);
        // Parents root to the panel's canvas when one exists, else to the panel's own parent, then
        // stretches root over that parent so the cloned panel is laid out against the same area.
        root.transform.SetParent(canvas ? canvas.transform : source.panel.transform.parent, false);
        var rootRect = (RectTransform)root.transform;
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.sizeDelta = Vector2.zero;

        try {
            // Clones the native panel; every edit below touches only this copy, never source.
            panel = UnityEngine.Object.Instantiate(source.panel, root.transform, false);
            panel.SetActive(true);
            panel.transform.localScale = Vector3.one;
            // Forces every CanvasGroup in the copy visible and clickable, whatever state the
            // native panel was in when it was cloned.
            foreach (var group in panel.GetComponentsInChildren<CanvasGroup>(true)) {
                group.alpha = 1;
                group.interactable = true;
                group.blocksRaycasts = true;
            }
            // Removes the cloned native inventory behaviour so it cannot drive the copy; disabling
            // first stops it from running before the deferred Destroy takes effect.
            foreach (var ui in panel.GetComponentsInChildren<BeltBagInventoryUI>(true)) {
                ui.enabled = false;
                UnityEngine.Object.Destroy(ui);
            }
            // Every existing button is rebound to close only; the slot buttons made later get
            // their own listeners.
            foreach (var button in panel.GetComponentsInChildren<Button>(true)) {
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => this.close());
            }
            foreach (var trigger in panel.GetComponentsInChildren<EventTrigger>(true)) trigger.triggers.Clear();

            // Hides the copies of the native slots and icons, found by sibling path; the copy !=
            // panel.transform check stops an entry that is the panel itself from hiding the whole
            // panel.
            foreach (var source_slot in source.inventorySlots) {
                if (!source_slot) continue;
                var copy = CopyOf(source_slot.transform, source.panel.transform, panel.transform);
                if (copy && copy != panel.transform) copy.gameObject.SetActive(false);
            }
            foreach (var source_icon in source.inventorySlotIcons) {
                if (!source_icon) continue;
                var copy = CopyOf(source_icon.transform, source.panel.transform, panel.transform);
                if (copy && copy != panel.transform) copy.gameObject.SetActive(false);
            }

            // The first non-null native slot and icon serve as fallbacks when the native arrays
            // hold fewer than four usable entries.
            var slotTemplate = source.inventorySlots.FirstOrDefault(slot => slot);
            var iconTemplate = source.inventorySlotIcons.FirstOrDefault(icon => icon);
            if (!slotTemplate || !iconTemplate)
                throw new InvalidOperationException("Native bag has no slot visual templates.");

            // ignoreLayout keeps any layout group on the panel from moving this grid, which is
            // centred by hand below.
            var dedicated = new GameObject("Four drone cargo slots",
                typeof(RectTransform), typeof(GridLayoutGroup), typeof(LayoutElement));
            dedicated.transform.SetParent(panel.transform, false);
            dedicated.GetComponent<LayoutElement>().ignoreLayout = true;
            var grid = dedicated.GetComponent<GridLayoutGroup>();
            var templateRect = slotTemplate.GetComponent<RectTransform>();
            // Cells follow the native slot size clamped to 48–90, so a 100x40 slot gives 90x48
            // cells; a slot without a RectTransform gives 64x64.
            float slotWidth = templateRect ? Mathf.Clamp(templateRect.rect.width, 48f, 90f) : 64f;
            float slotHeight = templateRect ? Mathf.Clamp(templateRect.rect.height, 48f, 90f) : 64f;
            grid.cellSize = new Vector2(slotWidth, slotHeight);
            grid.spacing = new Vector2(8, 8);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;
            grid.childAlignment = TextAnchor.MiddleCenter;
            var dedicatedRect = (RectTransform)dedicated.transform;
            dedicatedRect.pivot = dedicatedRect.anchorMin = dedicatedRect.anchorMax = new Vector2(0.5f, 0.5f);
            dedicatedRect.anchoredPosition = Vector2.zero;
            // Width is four cells plus three 8-pixel gaps; with 64-pixel cells this is 4*64+24 =
            // 280.
            dedicatedRect.sizeDelta = new Vector2(slotWidth * 4f + 24f, slotHeight);
            for (int i = 0; i < 4; i++) {
                // Slot i copies native slot i when it exists, otherwise the template; the icon is
                // chosen the same way.
                var sourceSlot = i < source.inventorySlots.Length && source.inventorySlots[i]
                    ? source.inventorySlots[i]
                    : slotTemplate;
                var sourceIcon = i < source.inventorySlotIcons.Length && source.inventorySlotIcons[i]
                    ? source.inventorySlotIcons[i]
                    : iconTemplate;
                var slot = UnityEngine.Object.Instantiate(sourceSlot, dedicated.transform, false);
                slot.SetActive(true);
                slot.transform.localScale = Vector3.one;
                slots[i] = slot;
                // Applies the panel's clean-up to each fresh slot copy, except that buttons are
                // left with no listener until the slot button is wired below.
                foreach (var group in slot.GetComponentsInChildren<CanvasGroup>(true)) {
                    group.alpha = 1;
                    group.interactable = true;
                    group.blocksRaycasts = true;
                }
                foreach (var ui in slot.GetComponentsInChildren<BeltBagInventoryUI>(true)) {
                    ui.enabled = false;
                    UnityEngine.Object.Destroy(ui);
                }
                foreach (var oldTrigger in slot.GetComponentsInChildren<EventTrigger>(true)) {
                    oldTrigger.triggers.Clear();
                }
                foreach (var oldButton in slot.GetComponentsInChildren<Button>(true))
                    oldButton.onClick = new Button.ButtonClickedEvent();
                // Finds the icon inside the slot copy by its path under the native slot; when the
                // icon is not a descendant of that slot, a new copy is instantiated into the slot
                // instead.
                var iconCopy = CopyOf(sourceIcon.transform, sourceSlot.transform, slot.transform);
                icons[i] = iconCopy
                    ? iconCopy.GetComponent<Image>()
                    : UnityEngine.Object.Instantiate(sourceIcon, slot.transform, false);
                icons[i].gameObject.SetActive(true);
                // Icons ignore raycasts so clicks reach the slot graphic and button underneath.
                icons[i].raycastTarget = false;
                var iconRect = icons[i].rectTransform;
                iconRect.pivot = iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
                iconRect.anchoredPosition = Vector2.zero;
                iconRect.sizeDelta = new Vector2(slotWidth * 0.8f, slotHeight * 0.8f);
                // Per-iteration copy, because a closure capturing the shared loop variable i would
                // see its final value, 4.
                int index = i;
                // Reuses the slot's first button or adds one; replacing onClick drops any listener
                // copied from the native slot.
                var button = slot.GetComponentInChildren<Button>(true) ?? slot.AddComponent<Button>();
                button.interactable = true;
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => Click(index));
                // The slot's own Image, or failing that a child Image, becomes the raycast target
                // and the button's target graphic so the slot receives pointer events.
                var graphic = slot.GetComponent<Image>() ?? slot.GetComponentInChildren<Image>(true);
                if (graphic) {
                    graphic.enabled = true;
                    graphic.raycastTarget = true;
                    button.targetGraphic = graphic;
                }
                AddSlotBorder(slot.transform);
                // A fresh trigger list holds only PointerDown, which starts a possible drag; the
                // button click still fires on release, and Tick decides how a drag ends.
                var trigger = button.GetComponent<EventTrigger>()
                    ?? button.gameObject.AddComponent<EventTrigger>();
                trigger.triggers = new List<EventTrigger.Entry>();
                var begin = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                begin.callback.AddListener(_ => BeginDrag(index));
                trigger.triggers.Add(begin);
            }

            // A text containing belt becomes Drone cargo, and since that new text lacks scrap, a
            // text holding both words gets only the first replacement.
            foreach (var text in panel.GetComponentsInChildren<TMP_Text>(true)) {
                if (text.text.IndexOf("belt", StringComparison.OrdinalIgnoreCase) >= 0) text.text = "Drone cargo";
                if (text.text.IndexOf("scrap", StringComparison.OrdinalIgnoreCase) >= 0)
                    text.text = "Scrap and equipment allowed";
            }
            // The first TMP text is cloned as a status line; capacityText stays null when the
            // panel has none, and Tick checks for that.
            var label = panel.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault();
            if (label) {
                var count = UnityEngine.Object.Instantiate(label, panel.transform, false);
                count.gameObject.SetActive(true);
                count.raycastTarget = false;
                capacityText = count;
                count.text = "Click an empty slot to store the held item. Click or drag an item out to retrieve it. [E/Esc] Close";
                var rect = count.rectTransform;
                // Anchored to the panel's bottom edge with a top pivot, so the 65-pixel line hangs
                // 12 pixels below the panel and spans 5% to 95% of its width.
                rect.anchorMin = new Vector2(0.05f, 0f);
                rect.anchorMax = new Vector2(0.95f, 0f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -12f);
                rect.sizeDelta = new Vector2(0f, 65f);
                count.enableAutoSizing = true;
                count.fontSizeMin = 12;
                count.fontSizeMax = 20;
            }
            // The grab cursor image is located in the cloned panel by path, or instantiated under
            // root when it sits outside the native panel.
            if (source.cursorGrabbingObjectImage) {
                var copy = CopyOf(source.cursorGrabbingObjectImage.transform,
                    source.panel.transform, panel.transform);
                draggingIcon = copy ? copy.GetComponent<Image>()
                    : UnityEngine.Object.Instantiate(source.cursorGrabbingObjectImage, root.transform, false);
                draggingIcon.raycastTarget = false;
                draggingIcon.gameObject.SetActive(false);
            }
            // Recorded last, once the build has succeeded.
            createdFrame = Time.frameCount;
        } catch {
            UnityEngine.Object.Destroy(root);
            throw;
        }
    }

    /// <summary>
    /// Draws a 4-pixel blue frame from four strips, each stretched along one edge of the slot by
    /// its anchors.
    /// </summary>
    private static void AddSlotBorder(Transform slot) {
        static void Edge(Transform parent, string name,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size) {
            var image = new GameObject(name,
                typeof(RectTransform), typeof(Image), typeof(LayoutElement)).GetComponent<Image>();
            image.transform.SetParent(parent, false);
            // ignoreLayout stops any layout group on the slot from repositioning a strip, and
            // raycastTarget false keeps the strip from catching clicks.
            image.GetComponent<LayoutElement>().ignoreLayout = true;
            image.raycastTarget = false;
            image.color = new Color(0.04f, 0.55f, 1f);
            var rect = image.rectTransform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
        }
        // The top strip's anchors span the slot's top edge, giving it full width at 4 pixels high;
        // the other three follow the same pattern.
        Edge(slot, "Blue cargo border top", new Vector2(0, 1), Vector2.one, new Vector2(.5f, 1), new Vector2(0, 4));
        Edge(slot, "Blue cargo border bottom", Vector2.zero, new Vector2(1, 0), new Vector2(.5f, 0), new Vector2(0, 4));
        Edge(slot, "Blue cargo border left", Vector2.zero, new Vector2(0, 1), new Vector2(0, .5f), new Vector2(4, 0));
        Edge(slot, "Blue cargo border right", new Vector2(1, 0), Vector2.one, new Vector2(1, .5f), new Vector2(4, 0));
    }

    /// <summary>
    /// Maps a transform in the source hierarchy to the same spot in a clone by sibling indices; it
    /// returns cloneRoot when source is sourceRoot, and null when source is not under sourceRoot or
    /// the clone lacks a child.
    /// </summary>
    private static Transform CopyOf(Transform source, Transform sourceRoot, Transform cloneRoot) {
        var path = new Stack<int>();
        // Walks up to sourceRoot recording sibling indices; reaching a transform with no parent
        // first means source lay outside sourceRoot.
        for (Transform current = source; current != sourceRoot; current = current.parent) {
            if (!current || !current.parent) return null;
            path.Push(current.GetSiblingIndex());
        }
        var copy = cloneRoot;
        // Replays the indices from the top down; indices 2 then 0 give
        // cloneRoot.GetChild(2).GetChild(0).
        while (path.Count > 0) {
            var index = path.Pop();
            if (index >= copy.childCount) return null;
            copy = copy.GetChild(index);
        }
        return copy;
    }

    /// <summary>
    /// Any click cancels a pending drag; a filled slot passes its id to take, and an empty one
    /// calls store.
    /// </summary>
    private void Click(int index) {
        dragging = ulong.MaxValue;
        if (draggingIcon) draggingIcon.gameObject.SetActive(false);
        if (index < items.Length) take(items[index]); else store();
    }

    private void BeginDrag(int index) {
        // Empty slots start no drag, and neither does any slot when no mouse is present.
        if (index >= items.Length || Mouse.current == null) return;
        dragging = items[index];
        dragStart = Mouse.current.position.ReadValue();
        if (draggingIcon) {
            draggingIcon.sprite = icons[index].sprite;
            draggingIcon.gameObject.SetActive(true);
        }
    }

    internal void Tick(DroneState state) {
        // Copies the cargo so slot indices stay fixed between Ticks even if the state's collection
        // changes.
        items = state.Cargo.ToArray();
        // Weight is shown rounded to a whole number, so 37.6 displays as 38.
        if (capacityText) capacityText.text = $"CARGO {items.Length}/4 | "
            + $"{state.CargoWeight:0}/50 lb\n"
            + "Click an empty slot to store. Click or drag to retrieve. [E/Esc] Close";
        // Hand the UI over only after its first Update, once Menu has definitely
        // finished positioning the native panel for this character/bag.
        if (Time.frameCount > createdFrame) root.SetActive(true);
        // Only the first four cargo entries get icons; an icon is enabled only when its slot holds
        // an item with an icon sprite.
        for (int i = 0; i < icons.Length; i++) {
            var item = i < items.Length ? plugin.Item(items[i]) : null;
            icons[i].gameObject.SetActive(true);
            icons[i].enabled = item && item.itemProperties.itemIcon;
            icons[i].sprite = item ? item.itemProperties.itemIcon : null;
        }

        // The drag handling below runs only while a drag is active and a mouse is present.
        if (dragging == ulong.MaxValue || Mouse.current == null) return;
        var pointer = Mouse.current.position.ReadValue();
        var sourceCanvas = panel.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases take a null camera in the RectTransformUtility
        // conversions; other render modes use the canvas's world camera.
        var camera = sourceCanvas && sourceCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? sourceCanvas.worldCamera : null;
        // Moves the drag icon under the pointer, in its parent's local space.
        if (draggingIcon && draggingIcon.transform.parent is RectTransform dragSpace
            && RectTransformUtility.ScreenPointToLocalPointInRectangle(dragSpace, pointer, camera,
                out var local)) {
            draggingIcon.rectTransform.localPosition = new Vector3(local.x, local.y, 0);
        }
        // Release always ends the drag; take runs when the pointer is outside the panel or has
        // moved under 5 pixels, so a move from (100,100) to (103,104), exactly 5, inside the panel
        // takes nothing.
        if (Mouse.current.leftButton.wasReleasedThisFrame) {
            bool outside = !RectTransformUtility.RectangleContainsScreenPoint(
                (RectTransform)panel.transform, pointer, camera);
            var id = dragging;
            dragging = ulong.MaxValue;
            if (draggingIcon) draggingIcon.gameObject.SetActive(false);
            if (outside || Vector2.Distance(pointer, dragStart) < 5f) take(id);
        }
    }

    public void Dispose() {
        if (root) {
            // Hides root at once, since Destroy removes it only at the end of the frame.
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }
    }
}
