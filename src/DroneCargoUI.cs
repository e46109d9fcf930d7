/*
 * Builds a drone cargo window by cloning the game's belt-bag panel, stripping its native scripts
 * and handlers, and adding a row of its own slot buttons that call the caller's store, take and
 * close delegates. The constructor builds everything once and leaves the root hidden. Tick must
 * then run every frame with the current drone state: it refreshes slot visibility, icons and the
 * status line, shows the root after the creation frame, and ends drags when the mouse is released.
 * Items are ulong ids, and ulong.MaxValue means nothing is being dragged.
 */
using System;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UtilityDrone;

// Thin adapter over native bag visuals
sealed class DroneCargoUI : IDisposable
{
    /// <summary>
    /// Used for the local player's cursor tip during construction and, in Tick, to turn item ids
    /// into items for their icons.
    /// </summary>
    readonly Plugin plugin;
    /// <summary>
    /// store runs when an empty slot is clicked, take receives the id of the item to retrieve, and
    /// close is bound to every native button.
    /// </summary>
    readonly Action store;
    readonly Action close;
    readonly Action<ulong> take;
    /// <summary>
    /// Full-screen container that holds everything built here, so destroying it in Dispose or after
    /// a failed build removes the whole window.
    /// </summary>
    readonly GameObject root;
    readonly GameObject panel;
    /// <summary>
    /// Indexed by slot position; the constructor fills every index of slots and icons, and Tick
    /// relies on each icon being non-null.
    /// </summary>
    readonly GameObject[] slots = new GameObject[Rules.MaxCargoSlots];
    readonly Image[] icons = new Image[Rules.MaxCargoSlots];
    readonly Image draggingIcon;
    /// <summary>
    /// Frame on which the window was built; Tick only activates root on a later frame.
    /// </summary>
    readonly int createdFrame;
    /// <summary>
    /// Read once at construction, so the hint text keeps this key until a new window is built.
    /// </summary>
    readonly string closeKey = InteractKey();
    TMP_Text capacityText;
    /// <summary>
    /// Snapshot of cargo ids taken by Tick; slot i shows items[i], and any index at or past Length
    /// counts as an empty slot.
    /// </summary>
    ulong[] items = [];
    ulong dragging = ulong.MaxValue;
    /// <summary>
    /// Screen position at pointer-down, used to tell a click from a real drag.
    /// </summary>
    Vector2 dragStart;

    internal DroneCargoUI(Plugin plugin, Action store, Action<ulong> take, Action close)
    {
        this.plugin = plugin; this.store = store; this.take = take; this.close = close;
        // Borrow only the stock bag's visual shell, never its gameplay storage.
        var original = Object.FindObjectsOfType<BeltBagInventoryUI>(true).FirstOrDefault(u => u && u.panel) ??
            throw new InvalidOperationException("Native belt bag UI is unavailable.");
        root = new("Drone cargo native bag UI", typeof(RectTransform));
        root.SetActive(false);
        var canvas = original.panel.GetComponentInParent<Canvas>(true);
        // Without a canvas above the native panel, the panel's parent is used instead.
        root.transform.SetParent(canvas ? canvas.transform : original.panel.transform.parent, false);
        var rootRect = (RectTransform)root.transform;
        // Stretched anchors with a zero size delta make root exactly fill its parent.
        rootRect.anchorMin = Vector2.zero; rootRect.anchorMax = Vector2.one; rootRect.sizeDelta = Vector2.zero;
        try
        {
            panel = Object.Instantiate(original.panel, root.transform, false);
            panel.SetActive(true);
            panel.transform.localScale = Vector3.one;
            // Cloned canvas groups can carry the native panel's hidden state, so each is forced
            // visible, interactable and raycast-blocking.
            foreach (var canvasGroup in panel.GetComponentsInChildren<CanvasGroup>(true))
            {
                canvasGroup.alpha = 1;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }

            // Disabling first stops the copied native script from running before Destroy, which
            // takes effect only at the end of the frame.
            foreach (var inventoryUi in panel.GetComponentsInChildren<BeltBagInventoryUI>(true))
            {
                inventoryUi.enabled = false;
                Object.Destroy(inventoryUi);
            }

            // Keep native frame/header only; every native button closes the cargo view.
            var buttons = panel.GetComponentsInChildren<Button>(true);
            foreach (var button in buttons)
            {
                // A fresh event drops every listener copied from the native button before close is
                // attached.
                button.onClick = new();
                button.onClick.AddListener(() => close());
            }
            foreach (var trigger in panel.GetComponentsInChildren<EventTrigger>(true))
                trigger.triggers.Clear();

            // Hide the cloned native slots and icons; drone slots are built below.
            foreach (var slot in original.inventorySlots)
            {
                if (!slot) continue;
                // CopyOf maps a native slot to its clone by sibling path; it returns the panel
                // itself when the slot is the panel, which is excluded so the whole clone isn't
                // hidden.
                var clonedSlot = CopyOf(slot.transform, original.panel.transform, panel.transform);
                if (clonedSlot && clonedSlot != panel.transform) clonedSlot.gameObject.SetActive(false);
            }
            foreach (var icon in original.inventorySlotIcons)
            {
                if (!icon) continue;
                var clonedIcon = CopyOf(icon.transform, original.panel.transform, panel.transform);
                if (clonedIcon && clonedIcon != panel.transform) clonedIcon.gameObject.SetActive(false);
            }

            // The first non-null slot and icon act as templates for any index the native arrays
            // don't cover.
            var slotTemplate = original.inventorySlots.FirstOrDefault(slot => slot) ??
                throw new InvalidOperationException("Native bag has no slot visual templates.");
            var iconTemplate = original.inventorySlotIcons.FirstOrDefault(icon => icon) ??
                throw new InvalidOperationException("Native bag has no slot visual templates.");
            var group = new GameObject("Four drone cargo slots", typeof(RectTransform), typeof(GridLayoutGroup), typeof(LayoutElement));
            group.transform.SetParent(panel.transform, false);
            // ignoreLayout keeps a layout group on the native panel from moving the grid.
            group.GetComponent<LayoutElement>().ignoreLayout = true;
            var grid = group.GetComponent<GridLayoutGroup>();
            var templateRect = slotTemplate.GetComponent<RectTransform>();
            // The native slot size is clamped to 48..90: a 100-wide slot gives 90, a 30-wide slot
            // gives 48, and a slot with no RectTransform gives 64.
            float cell = templateRect ? Mathf.Clamp(templateRect.rect.width, 48, 90) : 64,
                  height = templateRect ? Mathf.Clamp(templateRect.rect.height, 48, 90) : 64;
            grid.cellSize = new(cell, height); grid.spacing = new(8, 8);
            // Column count equals slot count, so all slots sit in one row.
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = Rules.MaxCargoSlots;
            grid.childAlignment = TextAnchor.MiddleCenter;
            var gridRect = (RectTransform)group.transform;
            gridRect.pivot = gridRect.anchorMin = gridRect.anchorMax = new(.5f, .5f);
            // With cell 64 and four slots the width is 64*4+40=296, enough for four cells and
            // three 8-unit gaps (280).
            gridRect.anchoredPosition = Vector2.zero; gridRect.sizeDelta = new(cell * Rules.MaxCargoSlots + 40, height);
            for (int i = 0; i < Rules.MaxCargoSlots; i++)
            {
                // Each index uses the native slot at the same position when there is one, else the
                // template.
                var sourceSlot = i < original.inventorySlots.Length && original.inventorySlots[i] ? original.inventorySlots[i] : slotTemplate;
                var sourceIcon = i < original.inventorySlotIcons.Length && original.inventorySlotIcons[i] ? original.inventorySlotIcons[i] : iconTemplate;
                var slot = Object.Instantiate(sourceSlot, group.transform, false);
                slot.SetActive(true);
                slot.transform.localScale = Vector3.one;
                // These stay instance-owned; no belt-bag singleton write.
                slots[i] = slot; foreach (var cg in slot.GetComponentsInChildren<CanvasGroup>(true)) { cg.alpha = 1; cg.interactable = true; cg.blocksRaycasts = true; }
                foreach (var script in slot.GetComponentsInChildren<BeltBagInventoryUI>(true))
                {
                    script.enabled = false;
                    Object.Destroy(script);
                }
                foreach (var slotTrigger in slot.GetComponentsInChildren<EventTrigger>(true))
                    slotTrigger.triggers.Clear();
                foreach (var slotButton in slot.GetComponentsInChildren<Button>(true))
                    slotButton.onClick = new();
                // Finds the icon inside the cloned slot by its path under the source slot; if the
                // icon isn't under that slot, CopyOf returns null and a separate copy is made.
                var iconTransform = CopyOf(sourceIcon.transform, sourceSlot.transform, slot.transform);
                icons[i] = iconTransform ? iconTransform.GetComponent<Image>() : Object.Instantiate(sourceIcon, slot.transform, false);
                icons[i].gameObject.SetActive(true);
                // The icon ignores raycasts so clicks reach the slot's image and button beneath
                // it.
                icons[i].raycastTarget = false;
                var iconRect = icons[i].rectTransform; iconRect.pivot = iconRect.anchorMin = iconRect.anchorMax = new(.5f, .5f);
                iconRect.anchoredPosition = Vector2.zero; iconRect.sizeDelta = new(cell * .8f, height * .8f);
                // Copies the loop variable, because lambdas capturing i would all see its final
                // value.
                int index = i;
                var button = slot.GetComponentInChildren<Button>(true) ?? slot.AddComponent<Button>();
                button.interactable = true;
                button.onClick = new();
                button.onClick.AddListener(() => Click(index));
                // The slot image becomes the button's target graphic and raycast receiver so the
                // whole slot can be clicked.
                var image = slot.GetComponent<Image>() ?? slot.GetComponentInChildren<Image>(true);
                if (image)
                {
                    image.enabled = true;
                    image.raycastTarget = true;
                    button.targetGraphic = image;
                }
                AddSlotBorder(slot.transform);
                // Pointer-down on a slot starts dragging its item out.
                var trigger = button.GetComponent<EventTrigger>() ?? button.gameObject.AddComponent<EventTrigger>();
                // Replaces any copied trigger entries so only the drag entry remains.
                trigger.triggers = [];
                var drag = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                // A press that is released on the same slot also fires Click, which clears the
                // drag this starts.
                drag.callback.AddListener(d => BeginDrag(index));
                trigger.triggers.Add(drag);
            }
            foreach (var label in panel.GetComponentsInChildren<TMP_Text>(true))
            {
                // A label containing "belt" becomes "Drone cargo", which no longer contains
                // "scrap", so the second check doesn't change it.
                if (label.text.IndexOf("belt", StringComparison.OrdinalIgnoreCase) >= 0) label.text = "Drone cargo";
                if (label.text.IndexOf("scrap", StringComparison.OrdinalIgnoreCase) >= 0) label.text = "Scrap and equipment allowed";
            }
            // Takes the first TMP label in the panel, inactive ones included, after the renaming
            // above.
            var capacityTemplate = panel.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault();
            if (capacityTemplate)
            {
                // Duplicating a native TMP label keeps the bag's font, material, and shader.
                var clonedText = Object.Instantiate(capacityTemplate, panel.transform, false);
                clonedText.gameObject.SetActive(true);
                clonedText.raycastTarget = false;
                capacityText = clonedText;
                // One status line lives inside native bag frame.
                capacityText.text = "Click an empty slot to store the held item. Click or drag an item out to retrieve it. [" + closeKey + "/Tab/Esc] Close";
                // Anchored to the bottom edge with a top pivot, so the text hangs 12 units below
                // the panel frame.
                var rt = capacityText.rectTransform; rt.anchorMin = new(.05f, 0); rt.anchorMax = new(.95f, 0);
                rt.pivot = new(.5f, 1f); rt.anchoredPosition = new(0, -12); rt.sizeDelta = new(0, 65);
                capacityText.enableAutoSizing = true; capacityText.fontSizeMin = 12; capacityText.fontSizeMax = 20;
            }
            // Parented to the slot grid, so the hint is placed relative to the grid rather than
            // the panel.
            var closeHintObject = new GameObject("Drone cargo close hint", typeof(RectTransform), typeof(LayoutElement));
            closeHintObject.transform.SetParent(group.transform, false);
            closeHintObject.GetComponent<LayoutElement>().ignoreLayout = true;
            var closeHint = closeHintObject.AddComponent<TextMeshProUGUI>();
            // Borrow the stock cursor tip's font and style; fall back to the bag label's font.
            var stockHint = plugin.Local ? plugin.Local.cursorTip : null;
            if (stockHint && stockHint.font)
            {
                closeHint.font = stockHint.font;
                closeHint.fontSharedMaterial = stockHint.fontSharedMaterial;
                closeHint.fontStyle = stockHint.fontStyle;
                closeHint.characterSpacing = stockHint.characterSpacing;
            }
            else if (capacityTemplate && capacityTemplate.font)
            {
                closeHint.font = capacityTemplate.font;
            }
            closeHint.raycastTarget = false;
            closeHint.text = ControlsRules.CloseCargoHint(closeKey);
            closeHint.color = new(1, 1, 1, .75f);
            closeHint.alignment = TextAlignmentOptions.Center;
            closeHint.enableAutoSizing = false; closeHint.enableWordWrapping = false;
            closeHint.overflowMode = TextOverflowModes.Overflow; closeHint.fontSize = 20;
            var closeRect = closeHint.rectTransform;
            // Bottom-centre anchor with a top pivot puts the hint 14 units below the grid.
            closeRect.anchorMin = closeRect.anchorMax = new(.5f, 0f); closeRect.pivot = new(.5f, 1f);
            closeRect.anchoredPosition = new(0, -14); closeRect.sizeDelta = new(cell * 4 + 24, 28);
            if (original.cursorGrabbingObjectImage)
            {
                // Looks for the clone of the native drag image inside the cloned panel, otherwise
                // copies it under root; with no native image, draggingIcon stays null and every
                // use checks it.
                var graphicsRoot = CopyOf(original.cursorGrabbingObjectImage.transform, original.panel.transform, panel.transform);
                draggingIcon = graphicsRoot ? graphicsRoot.GetComponent<Image>() : Object.Instantiate(original.cursorGrabbingObjectImage, root.transform, false);
                draggingIcon.raycastTarget = false; draggingIcon.gameObject.SetActive(false);
            }
            createdFrame = Time.frameCount;
        }
        catch
        {
            // Removes the partly built hierarchy, then rethrows so the caller sees the failure.
            Object.Destroy(root);
            throw;
        }
    }

    /// <summary>
    /// Returns the display name of the first plain keyboard or mouse binding of the Interact
    /// action, uppercasing single-character names such as "e" to "E"; any exception or no match
    /// gives "E".
    /// </summary>
    static string InteractKey()
    {
        // Native input settings are authoritative for player-remapped Interact.
        try
        {
            var interact = IngamePlayerSettings.Instance
                ? IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact")
                : null;
            if (interact != null)
                foreach (var binding in interact.bindings)
                {
                    // Composite bindings and their parts are skipped; only single-control bindings
                    // are named.
                    if (binding.isComposite || binding.isPartOfComposite) continue;
                    string path = binding.effectivePath;
                    if (string.IsNullOrEmpty(path)) continue;
                    if (path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase) ||
                        path.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase))
                    {
                        string key = UnityEngine.InputSystem.InputControlPath.ToHumanReadableString(path,
                            UnityEngine.InputSystem.InputControlPath.HumanReadableStringOptions.OmitDevice);
                        if (!string.IsNullOrWhiteSpace(key))
                            return key.Length == 1 ? key.ToUpperInvariant() : key;
                    }
                }
        }
        catch { }
        // Fallback when no keyboard or mouse binding is found.
        return "E";
    }

    /// <summary>
    /// Adds four 4-unit blue strips along the slot edges; each strip is anchored to one side and
    /// stretched along it, for example the top uses anchors (0,1)-(1,1) with size (0,4) to span the
    /// full width.
    /// </summary>
    static void AddSlotBorder(Transform slot)
    {
        void Edge(string name, Vector2 min, Vector2 max, Vector2 pivot, Vector2 size)
        {
            var edge = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            edge.transform.SetParent(slot, false);
            edge.GetComponent<LayoutElement>().ignoreLayout = true;
            var image = edge.GetComponent<Image>();
            image.raycastTarget = false; image.color = new(.04f, .55f, 1f, 1f);
            var rect = image.rectTransform;
            rect.anchorMin = min; rect.anchorMax = max; rect.pivot = pivot;
            rect.anchoredPosition = Vector2.zero; rect.sizeDelta = size;
        }
        Edge("Blue cargo border top", new(0, 1), Vector2.one, new(.5f, 1), new(0, 4));
        Edge("Blue cargo border bottom", Vector2.zero, new(1, 0), new(.5f, 0), new(0, 4));
        Edge("Blue cargo border left", Vector2.zero, new(0, 1), new(0, .5f), new(4, 0));
        Edge("Blue cargo border right", new(1, 0), Vector2.one, new(1, .5f), new(4, 0));
    }

    // Finds the clone of source under cloneRoot by following sibling indices.
    static Transform CopyOf(Transform source, Transform sourceRoot, Transform cloneRoot)
    {
        // Pushes sibling indices while climbing from source to sourceRoot, then pops them to walk
        // down from cloneRoot, relying on Instantiate keeping child order. For a source that is
        // child 2 of child 0 of the root, it pushes 2 then 0 and pops 0 then 2. It returns null if
        // source isn't under sourceRoot or the clone has too few children, and cloneRoot when
        // source is sourceRoot.
        var path = new System.Collections.Generic.Stack<int>();
        for (var current = source; current != sourceRoot; current = current.parent)
        {
            if (!current || !current.parent) return null;
            path.Push(current.GetSiblingIndex());
        }
        var clone = cloneRoot;
        while (path.Count > 0)
        {
            int sibling = path.Pop();
            if (sibling >= clone.childCount) return null;
            clone = clone.GetChild(sibling);
        }
        return clone;
    }

    void Click(int index)
    {
        // Cancels any drag and hides the drag image so the release doesn't act again in Tick.
        dragging = ulong.MaxValue;
        if (draggingIcon) draggingIcon.gameObject.SetActive(false);
        // A filled slot retrieves its item; an empty one stores the held item.
        if (index < items.Length) take(items[index]);
        else store();
    }

    void BeginDrag(int index)
    {
        // Slot drags start on pointer-down; the release is handled in Tick.
        if (index < items.Length && Mouse.current != null)
        {
            // Only filled slots start a drag when a mouse is present; the drag image copies the
            // slot's sprite.
            dragging = items[index];
            dragStart = Mouse.current.position.ReadValue();
            if (draggingIcon) { draggingIcon.sprite = icons[index].sprite; draggingIcon.gameObject.SetActive(true); }
        }
    }

    internal void Tick(DroneState state)
    {
        // Copied to an array so slot indices stay fixed until the next Tick.
        items = state.Cargo.ToArray();
        int visible = Rules.CargoSlots;
        // Slots past Rules.CargoSlots are hidden; SetActive is called only when the state actually
        // changes.
        for (int i = 0; i < slots.Length; i++) if (slots[i] && slots[i].activeSelf != i < visible) slots[i].SetActive(i < visible);
        if (capacityText) capacityText.text = string.Format("CARGO {0}/{1} | {2:0}/{3:0} lb\nClick an empty slot to store. Click or drag to retrieve. [{4}/Tab/Esc] Close", items.Length, visible, state.CargoWeight, Rules.CargoWeightLimit, this.closeKey);
        // Creating stock bag on the Interact frame can fade it; wait one idle frame.
        if (Time.frameCount > createdFrame) root.SetActive(true);
        for (int i = 0; i < icons.Length; i++)
        {
            // Empty slots get null, which disables their icon image below.
            var item = i < items.Length ? plugin.Item(items[i]) : null;
            icons[i].gameObject.SetActive(true);
            // The icon is disabled when there is no item or the item has no icon sprite.
            icons[i].enabled = item && item.itemProperties.itemIcon;
            icons[i].sprite = item ? item.itemProperties.itemIcon : null;
        }
        if (dragging == ulong.MaxValue || Mouse.current == null) return;
        var mouse = Mouse.current.position.ReadValue();
        var originatingCanvas = panel.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases need a null camera for RectTransformUtility.
        var eventCamera = originatingCanvas && originatingCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? originatingCanvas.worldCamera : null;
        // Converts the mouse position into the drag image's parent space so the image follows the
        // pointer.
        if (draggingIcon && draggingIcon.transform.parent is RectTransform mouseRoot && RectTransformUtility.ScreenPointToLocalPointInRectangle(mouseRoot, mouse, eventCamera, out var p)) draggingIcon.rectTransform.localPosition = new(p.x, p.y, 0);
        if (!Mouse.current.leftButton.wasReleasedThisFrame) return;
        bool outside = !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)panel.transform, mouse, eventCamera);
        // Clears the drag before acting so one release ends it exactly once.
        var id = dragging; dragging = ulong.MaxValue;
        if (draggingIcon) draggingIcon.gameObject.SetActive(false);
        // Releasing outside the bag, or barely moving, retrieves the item.
        if (outside || Vector2.Distance(mouse, dragStart) < 5) take(id);
    }
    /// <summary>
    /// Deactivates first because Destroy is deferred to the end of the frame; the root check makes
    /// repeat calls harmless.
    /// </summary>
    public void Dispose() { if (root) { root.SetActive(false); Object.Destroy(root); } }
}
