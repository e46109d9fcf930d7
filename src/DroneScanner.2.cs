/*
 * Shows the game's scan labels for the drone by copying the native scan HUD onto its own canvas,
 * which the drone camera renders. Ping builds that canvas on first use, plays the scan sound,
 * restarts the pulse animation and starts a new display window. Tick runs every frame after that.
 * It fades the canvas by the time since the last ping and picks nearby scan nodes during the first
 * second. It then places one label per node and adds up the value total. Dispose destroys the
 * canvas and empties the arrays, so the next Ping builds it again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace UtilityDrone
{
    internal sealed class DroneScanner : IDisposable
    {
        private readonly Plugin plugin;
        private readonly Camera camera;
        private GameObject root;
        private RectTransform[] elements = Array.Empty<RectTransform>();
        private TextMeshProUGUI[][] texts = Array.Empty<TextMeshProUGUI[]>();
        private TextMeshProUGUI total;
        private RectTransform canvasRect;
        private CanvasGroup group;
        private AudioSource sound;
        private ScanNodeProperties[] nodes = Array.Empty<ScanNodeProperties>();
        private Animator pulse;
        private float started = -100f, nextScan, nextPulse;

        internal DroneScanner(Plugin owner, Camera view)
        {
            plugin = owner;
            camera = view;
        }

        private void Initialize()
        {
            if (root) return;
            var source = HUDManager.Instance;
            if (!source || source.scanElements == null || source.scanElements.Length == 0) throw new InvalidOperationException("Native scan UI is not available.");
            // If any step throws, Dispose tears down the partly built root and the error is
            // rethrown. Root then stays null, so Tick does nothing and the next Ping tries the
            // whole build again.
            try
            {
                root = new GameObject("Drone native scanner", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup), typeof(AudioSource));
                canvasRect = root.GetComponent<RectTransform>();
                group = root.GetComponent<CanvasGroup>();
                group.blocksRaycasts = group.interactable = false;
                var canvas = root.GetComponent<Canvas>();
                // The canvas is drawn by the drone camera 0.18 units in front of it. The sorting
                // order of 9990 puts it above canvases with a lower order.
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = camera;
                canvas.planeDistance = .18f;
                canvas.sortingOrder = 9990;
                int layer = LayerMask.NameToLayer("UI");
                // The camera renders the canvas only if its culling mask includes the canvas
                // layer, so that bit is added when the "UI" layer exists.
                if (layer >= 0) { root.layer = layer; camera.cullingMask |= 1 << layer; }
                sound = root.GetComponent<AudioSource>();
                sound.playOnAwake = false;
                sound.spatialBlend = 0f;
                sound.dopplerLevel = 0f;
                // Only non-null native elements are cloned. The number of clones is the most
                // labels Tick can show at once.
                elements = source.scanElements.Where(e => e).Select(e => UnityEngine.Object.Instantiate(e, root.transform, false)).ToArray();
                texts = new TextMeshProUGUI[elements.Length][];
                for (int i = 0; i < elements.Length; i++)
                {
                    var element = elements[i];
                    // With both anchors at the lower-left corner, Tick can set anchoredPosition as
                    // a pixel offset from that corner.
                    element.anchorMin = element.anchorMax = Vector2.zero;
                    element.localRotation = Quaternion.identity;
                    element.localScale = Vector3.one;
                    // Inactive children are included. Tick writes the header into entry 0 and the
                    // subtitle or value into entry 1.
                    texts[i] = element.GetComponentsInChildren<TextMeshProUGUI>(true);
                    foreach (var text in texts[i]) text.raycastTarget = false;
                    element.gameObject.SetActive(false);
                }
                if (source.totalValueText)
                {
                    total = UnityEngine.Object.Instantiate(source.totalValueText, root.transform, false);
                    total.raycastTarget = false;
                    total.enabled = true;
                    var rect = total.rectTransform;
                    // The total text is pinned to the lower-right corner, 30 pixels in from the
                    // right edge and 100 pixels up.
                    rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
                    rect.localScale = Vector3.one;
                    rect.anchoredPosition = new Vector2(-30, 100);
                    rect.sizeDelta = new Vector2(450, 80);
                    total.alignment = TextAlignmentOptions.BottomRight;
                    total.gameObject.SetActive(false);
                }
                // The animator is copied only when its hierarchy holds no HUDManager or
                // NetworkBehaviour. Otherwise the clone would carry copies of those components.
                if (source.scanEffectAnimator && !source.scanEffectAnimator.GetComponentInChildren<HUDManager>(true) && !source.scanEffectAnimator.GetComponentInChildren<Unity.Netcode.NetworkBehaviour>(true))
                {
                    pulse = UnityEngine.Object.Instantiate(source.scanEffectAnimator, root.transform, false);
                    pulse.updateMode = AnimatorUpdateMode.UnscaledTime;
                    // The pulse effect is stretched to cover the whole canvas.
                    if (pulse.transform is RectTransform effect) { effect.anchorMin = Vector2.zero; effect.anchorMax = Vector2.one; effect.offsetMin = effect.offsetMax = Vector2.zero; effect.localScale = Vector3.one; }
                    pulse.gameObject.SetActive(false);
                    // The pulse is made the first sibling so that it draws behind the labels.
                    pulse.transform.SetAsFirstSibling();
                }
            }
            catch { Dispose(); throw; }
        }

        internal void Ping()
        {
            // Pings within one second of the last accepted ping are ignored. A build failure in
            // Initialize throws before the cooldown is set.
            if (Time.unscaledTime < nextPulse) return;
            Initialize();
            nextPulse = Time.unscaledTime + 1f;
            started = Time.unscaledTime;
            // A zero nextScan makes the next Tick pick nodes again at once.
            nextScan = 0f;
            if (HUDManager.Instance.scanSFX) sound.PlayOneShot(HUDManager.Instance.scanSFX);
            if (!pulse) return;
            pulse.gameObject.SetActive(true);
            // The animator is reset to its default state before the triggers fire, so a new ping
            // restarts the effect from the beginning.
            pulse.Rebind();
            pulse.Update(0f);
            // Every trigger parameter whose name contains "scan" or "ping" in any letter case is
            // fired.
            foreach (var parameter in pulse.parameters)
                if (parameter.type == AnimatorControllerParameterType.Trigger && (parameter.name.IndexOf("scan", StringComparison.OrdinalIgnoreCase) >= 0 || parameter.name.IndexOf("ping", StringComparison.OrdinalIgnoreCase) >= 0))
                    pulse.SetTrigger(parameter.nameHash);
        }

        /// <summary>
        /// A node counts as visible only if it passes each check in turn. Its item must not be
        /// held, pocketed, held by an enemy or listed by the plugin as cargo. Its distance must
        /// pass Rules.ScanRange with the node's own limits. It must be in front of the camera and
        /// inside the viewport. If it needs line of sight, World.Sight must also pass.
        /// </summary>
        private bool Visible(ScanNodeProperties node, Transform drone)
        {
            if (!node || !node.isActiveAndEnabled) return false;
            var item = node.GetComponentInParent<GrabbableObject>();
            if (item && (item.isHeld || item.isPocketed || item.isHeldByEnemy || (item.NetworkObject && item.NetworkObject.IsSpawned && plugin.IsCargo(item.NetworkObjectId)))) return false;
            float distance = Vector3.Distance(camera.transform.position, node.transform.position);
            if (!Rules.ScanRange(distance, node.minRange, node.maxRange)) return false;
            var point = camera.WorldToViewportPoint(node.transform.position);
            // Viewport x and y must lie in 0..1 and z must be positive. A point at (0.5, 0.5, 3)
            // passes, while z = -2 means the node is behind the camera.
            if (point.z <= 0f || point.x < 0f || point.x > 1f || point.y < 0f || point.y > 1f) return false;
            return !node.requiresLineOfSight || World.Sight(camera.transform.position, node.transform.position, drone, item ? item.transform : node.transform);
        }

        internal void Tick(Transform drone)
        {
            if (!root) return;
            float elapsed = Time.unscaledTime - started;
            // Rules.ToastAlpha turns the time since the ping into the canvas opacity.
            group.alpha = Rules.ToastAlpha(elapsed);
            if (group.alpha <= 0f)
            {
                foreach (var element in elements) element.gameObject.SetActive(false);
                if (total) total.gameObject.SetActive(false);
                if (pulse) pulse.gameObject.SetActive(false);
                return;
            }
            // Nodes are picked again only in the first second after a ping, and at most every 0.2
            // seconds. After that the list stays fixed, but each entry is still checked and
            // repositioned every frame.
            if (elapsed <= 1f && Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + .2f;
                var seen = new HashSet<int>();
                // Nodes are sorted nearest first, then reduced to one node per owning item by
                // instance ID, which keeps each item's nearest node. The list is cut to the number
                // of label slots.
                nodes = UnityEngine.Object.FindObjectsOfType<ScanNodeProperties>()
                    .Where(n => Visible(n, drone))
                    .OrderBy(n => Vector3.Distance(camera.transform.position, n.transform.position))
                    .Where(n => { var item = n.GetComponentInParent<GrabbableObject>(); return seen.Add(item ? item.GetInstanceID() : n.GetInstanceID()); })
                    .Take(elements.Length).ToArray();
            }
            int totalValue = 0;
            for (int i = 0; i < elements.Length; i++)
            {
                var ui = elements[i];
                var node = i < nodes.Length ? nodes[i] : null;
                // Each node is checked again every frame, so a label hides as soon as its node
                // leaves view or is picked up.
                bool shown = node && Visible(node, drone);
                ui.gameObject.SetActive(shown);
                if (!shown) continue;
                var point = camera.WorldToViewportPoint(node.transform.position);
                // The viewport position is scaled by the canvas size. On a 1920×1080 canvas, the
                // point (0.25, 0.5) gives (480, 540).
                ui.anchoredPosition = new Vector2(point.x * canvasRect.rect.width, point.y * canvasRect.rect.height);
                var animator = ui.GetComponent<Animator>();
                // colorNumber is set only on animators that declare it as an integer parameter.
                if (animator && animator.parameters.Any(p => p.type == AnimatorControllerParameterType.Int && p.name == "colorNumber")) animator.SetInteger("colorNumber", node.nodeType);
                var item = node.GetComponentInParent<GrabbableObject>();
                // Only type-2 nodes have a value. The item's scrapValue is used when the item is
                // scrap, otherwise the node's scrapValue, and anything negative is clamped to 0.
                int value = node.nodeType == 2 ? Mathf.Max(0, item && item.itemProperties.isScrap ? item.scrapValue : node.scrapValue) : 0;
                if (texts[i].Length > 0) texts[i][0].text = node.headerText;
                if (texts[i].Length > 1) texts[i][1].text = node.nodeType == 2 ? $"Value: ${value}" : node.subText;
                totalValue += value;
            }
            if (total)
            {
                // The total is hidden when it is zero, but its text is still updated.
                total.gameObject.SetActive(totalValue > 0);
                total.text = $"TOTAL: ${totalValue}";
            }
        }

        /// <summary>
        /// The root is deactivated first because Destroy takes effect later. Dispose can be called
        /// more than once, and it leaves Tick with empty loops until the next Ping.
        /// </summary>
        public void Dispose()
        {
            if (root)
            {
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            pulse = null;
            total = null;
            nodes = Array.Empty<ScanNodeProperties>();
            elements = Array.Empty<RectTransform>();
            texts = Array.Empty<TextMeshProUGUI[]>();
        }
    }
}
