/*
 * Builds a private copy of the game's native scan HUD on a canvas rendered by the drone's camera,
 * and labels the scan nodes that camera can see. Ping builds the UI on first use by cloning the
 * HUD's scan elements, total-value text and scan-effect animator, then plays the scan sound and
 * pulse and opens a timed display window. Tick must run every frame with the drone's transform: it
 * fades the canvas by the time since the last ping, rescans during the first second, and places
 * one cloned element on each of the nearest distinct nodes. Visible is the single filter used both
 * to pick nodes and to re-check them every frame. Dispose destroys the whole hierarchy, so the
 * next Ping rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace UtilityDrone
{
	internal sealed class DroneScanner: IDisposable
	{
		private readonly Plugin plugin;
		private readonly Camera camera;
		private GameObject root;
		private RectTransform canvasRect;
		private CanvasGroup group;
		private AudioSource sound;
		private Animator pulse;
		private RectTransform pulseHolder;
		private TextMeshProUGUI total;
		/// <summary>
		/// Parallel arrays: texts[i] holds every text component under elements[i], so both always
		/// have the same length.
		/// </summary>
		private RectTransform[] elements=Array.Empty<RectTransform>();
		private TextMeshProUGUI[][] texts=Array.Empty<TextMeshProUGUI[]>();
		private Graphic[] pulseGraphics=Array.Empty<Graphic>();
		private readonly Vector3[] corners=new Vector3[4];
		private ScanNodeProperties[] nodes=Array.Empty<ScanNodeProperties>();
		/// <summary>
		/// Starts far in the past so that, before any Ping, the age computed in Tick is large.
		/// </summary>
		private float started=-100f;
		private float nextScan;
		private float nextPulse;
		internal DroneScanner(Plugin owner,Camera view)
		{
			plugin=owner;
			camera=view;
		}
		/// <summary>
		/// Does nothing once root exists. It throws if the HUD has no scan elements. If any build
		/// step fails, Dispose tears down the partly built objects so the next call starts from
		/// scratch.
		/// </summary>
		private void Initialize()
		{
			if(root)
			{
				return;
			}
			HUDManager hud=HUDManager.Instance;
			if(!hud||hud.scanElements==null||hud.scanElements.Length==0)
			{
				throw new InvalidOperationException("Native scan UI is not available.");
			}
			try
			{
				root=new GameObject("Drone native scanner",typeof(RectTransform),typeof(Canvas),typeof(CanvasGroup),typeof(AudioSource));
				canvasRect=root.GetComponent<RectTransform>();
				group=root.GetComponent<CanvasGroup>();group.blocksRaycasts=false;group.interactable=false;
				Canvas canvas=root.GetComponent<Canvas>();
				canvas.renderMode=RenderMode.ScreenSpaceCamera;canvas.worldCamera=camera;
				// A plane distance of 0.18 places the canvas just in front of the drone camera,
				// and sorting order 9990 draws it above canvases with a lower order on that
				// camera.
				canvas.planeDistance=.18f;canvas.sortingOrder=9990;
				int ui=LayerMask.NameToLayer("UI");
				// Adds the UI layer to the camera's culling mask so the camera renders the canvas.
				// If no layer named UI exists, the canvas stays on its default layer.
				if(ui>=0){root.layer=ui;camera.cullingMask|=(1<<ui);}
				sound=root.GetComponent<AudioSource>();
				sound.playOnAwake=false;sound.spatialBlend=0f;sound.dopplerLevel=0f;
				// Where(e=>e) skips destroyed or null entries. Anchoring at zero makes
				// anchoredPosition count from the canvas's bottom-left corner, which is what
				// Tick's viewport-based placement assumes.
				elements=hud.scanElements.Where(e=>e).Select(e=>{
					RectTransform r=UnityEngine.Object.Instantiate(e,root.transform,false);
					r.anchorMin=r.anchorMax=Vector2.zero;r.localRotation=Quaternion.identity;r.localScale=Vector3.one;
					return r;
				}).ToArray();
				texts=new TextMeshProUGUI[elements.Length][];
				for(int i=0;i<elements.Length;i++)
				{
					texts[i]=elements[i].GetComponentsInChildren<TextMeshProUGUI>(true);
					foreach(TextMeshProUGUI text in texts[i])
					{
						text.raycastTarget=false;
					}
					// Each element stays hidden until Tick gives it a node.
					elements[i].gameObject.SetActive(false);
				}
				if(hud.totalValueText)
				{
					total=UnityEngine.Object.Instantiate(hud.totalValueText,root.transform,false);
					total.raycastTarget=false;total.enabled=true;
					RectTransform rect=total.rectTransform;
					// Pins the total to the bottom-right corner, 30 units in from the right edge
					// and 100 units up.
					rect.pivot=rect.anchorMax=rect.anchorMin=new Vector2(1f,0f);
					rect.localScale=Vector3.one;rect.anchoredPosition=new Vector2(-30f,100f);
					rect.sizeDelta=new Vector2(450f,80f);total.alignment=TextAlignmentOptions.BottomRight;
					total.gameObject.SetActive(false);
				}
				// The animator is cloned only if its hierarchy holds no HUDManager or
				// NetworkBehaviour, so the clone never duplicates those components.
				if(hud.scanEffectAnimator&&!hud.scanEffectAnimator.GetComponentInChildren<HUDManager>(true)
					&&!hud.scanEffectAnimator.GetComponentInChildren<Unity.Netcode.NetworkBehaviour>(true))
				{
					// The holder stretches over the whole canvas and is the first sibling, so the
					// pulse draws behind the markers. CenterPulse moves this holder rather than
					// the animator itself.
					pulseHolder=new GameObject("Drone scan pulse holder",typeof(RectTransform)).GetComponent<RectTransform>();
					pulseHolder.SetParent(root.transform,false);pulseHolder.gameObject.layer=root.layer;
					pulseHolder.anchorMin=Vector2.zero;pulseHolder.anchorMax=Vector2.one;
					pulseHolder.pivot=new Vector2(.5f,.5f);pulseHolder.offsetMin=pulseHolder.offsetMax=Vector2.zero;
					pulseHolder.localScale=Vector3.one;pulseHolder.SetAsFirstSibling();
					pulse=UnityEngine.Object.Instantiate(hud.scanEffectAnimator,pulseHolder,false);
					pulse.updateMode=AnimatorUpdateMode.UnscaledTime;
					if(pulse.transform is RectTransform rect)
					{
						rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.pivot=new Vector2(.5f,.5f);
						rect.offsetMin=rect.offsetMax=Vector2.zero;rect.localScale=Vector3.one;
					}
					pulseGraphics=pulse.GetComponentsInChildren<Graphic>(true);
					pulse.gameObject.SetActive(false);
				}
			}
			catch
			{
				// Tears down whatever was already created, then rethrows so Ping's caller still
				// sees the failure.
				Dispose();throw;
			}
		}
		/// <summary>
		/// Accepts at most one ping per second of unscaled time. Each accepted ping calls
		/// Initialize, which can throw, restarts the display window, and sets nextScan to 0 so the
		/// next Tick rescans at once.
		/// </summary>
		internal void Ping()
		{
			if(Time.unscaledTime<nextPulse)
			{
				return;
			}
			Initialize();nextPulse=Time.unscaledTime+1f;started=Time.unscaledTime;nextScan=0f;
			if(HUDManager.Instance.scanSFX)
			{
				sound.PlayOneShot(HUDManager.Instance.scanSFX);
			}
			if(pulse)
			{
				// Rebind followed by Update(0) resets the animator to its default state before the
				// triggers fire.
				pulse.gameObject.SetActive(true);pulse.Rebind();pulse.Update(0f);
				// Fires every trigger parameter whose name contains "scan" or "ping", ignoring
				// case.
				foreach(AnimatorControllerParameter parameter in pulse.parameters)
				{
					if(parameter.type==AnimatorControllerParameterType.Trigger&&(parameter.name.IndexOf("scan",StringComparison.OrdinalIgnoreCase)>=0
						||parameter.name.IndexOf("ping",StringComparison.OrdinalIgnoreCase)>=0))
					{
						pulse.SetTrigger(parameter.nameHash);
					}
				}
			}
		}
		/// <summary>
		/// A node is rejected if it is inactive, or if its parent item is held, pocketed, held by
		/// an enemy, or spawned and reported as cargo by the plugin. Next it must pass the range
		/// check and lie in front of the camera inside the 0–1 viewport. Line of sight is tested
		/// only when the node requires it.
		/// </summary>
		private bool Visible(ScanNodeProperties node,Transform drone)
		{
			if(!node||!node.isActiveAndEnabled)
			{
				return false;
			}
			GrabbableObject item=node.GetComponentInParent<GrabbableObject>();
			if(item&&(item.isHeld||item.isPocketed||item.isHeldByEnemy
				||(item.NetworkObject&&item.NetworkObject.IsSpawned&&plugin.IsCargo(item.NetworkObjectId))))
			{
				return false;
			}
			if(!Rules.ScanRange(Vector3.Distance(camera.transform.position,node.transform.position),node.minRange,node.maxRange))
			{
				return false;
			}
			Vector3 viewport=camera.WorldToViewportPoint(node.transform.position);
			if(viewport.z<=0f||viewport.x<0f||viewport.x>1f||viewport.y<0f||viewport.y>1f)
			{
				return false;
			}
			return !node.requiresLineOfSight||World.Sight(camera.transform.position,node.transform.position,drone,item?item.transform:node.transform);
		}
		internal void Tick(Transform drone)
		{
			if(!root)
			{
				return;
			}
			float age=Time.unscaledTime-started;
			group.alpha=Rules.ToastAlpha(age);
			// Once the fade reaches zero, every element, the total and the pulse are hidden and no
			// scanning happens.
			if(group.alpha<=0f)
			{
				foreach(RectTransform element in elements)
				{
					element.gameObject.SetActive(false);
				}
				if(total)
				{
					total.gameObject.SetActive(false);
				}
				if(pulse)
				{
					pulse.gameObject.SetActive(false);
				}
				return;
			}
			// Rescans only during the first second after a ping, at most every 0.2 s. For a ping
			// at t=10, scans run at about 10.0, 10.2 and so on up to 11.0. After that the chosen
			// nodes are kept and only re-checked.
			if(age<=1f&&Time.unscaledTime>=nextScan)
			{
				nextScan=Time.unscaledTime+.2f;
				HashSet<int> seen=new HashSet<int>();
				// Keeps visible nodes, sorts them nearest first, and keeps only the first node per
				// parent item (or per node when it has no item), so an item with several nodes
				// appears once. The result is capped at the number of cloned elements.
				nodes=UnityEngine.Object.FindObjectsOfType<ScanNodeProperties>().Where(n=>Visible(n,drone))
					.OrderBy(n=>Vector3.Distance(camera.transform.position,n.transform.position))
					.Where(n=>{GrabbableObject item=n.GetComponentInParent<GrabbableObject>();return seen.Add(item?item.GetInstanceID():n.GetInstanceID());})
					.Take(elements.Length).ToArray();
			}
			int value=0;
			for(int i=0;i<elements.Length;i++)
			{
				RectTransform element=elements[i];
				// Slots past the last node stay hidden. Because each node is re-checked every
				// frame, a node that leaves view hides its element without waiting for a rescan.
				ScanNodeProperties node=i<nodes.Length?nodes[i]:null;
				bool visible=node&&Visible(node,drone);
				element.gameObject.SetActive(visible);
				if(!visible)
				{
					continue;
				}
				Vector3 viewport=camera.WorldToViewportPoint(node.transform.position);
				// Scales the 0–1 viewport position by the canvas size. For example, a viewport
				// point of (0.5, 0.25) on a 1920×1080 canvas lands at (960, 270).
				element.anchoredPosition=new Vector2(viewport.x*canvasRect.rect.width,viewport.y*canvasRect.rect.height);
				Animator animator=element.GetComponent<Animator>();
				if(animator&&animator.parameters.Any(p=>p.type==AnimatorControllerParameterType.Int&&p.name=="colorNumber"))
				{
					animator.SetInteger("colorNumber",node.nodeType);
				}
				GrabbableObject item=node.GetComponentInParent<GrabbableObject>();
				// Only nodes with nodeType 2 add value. They use the parent item's scrapValue when
				// that item is scrap, otherwise the node's own scrapValue, floored at 0.
				int nodeValue=node.nodeType==2?Mathf.Max(0,item&&item.itemProperties.isScrap?item.scrapValue:node.scrapValue):0;
				// The first text gets the header and the second gets either the value line or
				// subText. Elements with fewer text components skip the missing lines.
				if(texts[i].Length>0)
				{
					texts[i][0].text=node.headerText;
				}
				if(texts[i].Length>1)
				{
					texts[i][1].text=node.nodeType==2?string.Format("Value: ${0}",nodeValue):node.subText;
				}
				value+=nodeValue;
			}
			if(total)
			{
				// The total is shown only while the summed value is positive.
				total.gameObject.SetActive(value>0);total.text=string.Format("TOTAL: ${0}",value);
			}
			CenterPulse();
		}
		/// <summary>
		/// Finds the bounding box of the pulse's active graphics in canvas-local space and shifts
		/// the holder so that box centers on the canvas. Offsets that are non-finite, or shorter
		/// than 0.1 units (squared magnitude 0.01), are skipped.
		/// </summary>
		private void CenterPulse()
		{
			if(!pulse||!pulseHolder||!pulse.gameObject.activeInHierarchy)
			{
				return;
			}
			bool hasBounds=false;
			// Min and max start at the opposite extremes so the first corner sets both.
			Vector2 min=new Vector2(float.MaxValue,float.MaxValue),max=new Vector2(float.MinValue,float.MinValue);
			foreach(Graphic graphic in pulseGraphics)
			{
				if(!graphic||!graphic.isActiveAndEnabled)
				{
					continue;
				}
				graphic.rectTransform.GetWorldCorners(corners);
				foreach(Vector3 world in corners)
				{
					Vector2 local=canvasRect.InverseTransformPoint(world);
					min=Vector2.Min(min,local);max=Vector2.Max(max,local);
				}
				hasBounds=true;
			}
			if(!hasBounds)
			{
				return;
			}
			Vector2 delta=canvasRect.rect.center-((min+max)*.5f);
			if(Rules.Finite(delta.x)&&Rules.Finite(delta.y)&&delta.sqrMagnitude>.01f)
			{
				pulseHolder.anchoredPosition+=delta;
			}
		}
		/// <summary>
		/// Also called from Initialize's failure path. Afterwards root is null, so Tick does
		/// nothing and the next Ping rebuilds the UI.
		/// </summary>
		public void Dispose()
		{
			if(root)
			{
				root.SetActive(false);UnityEngine.Object.Destroy(root);
			}
			root=null;pulse=null;pulseHolder=null;pulseGraphics=Array.Empty<Graphic>();total=null;nodes=Array.Empty<ScanNodeProperties>();
			elements=Array.Empty<RectTransform>();texts=Array.Empty<TextMeshProUGUI[]>();
		}
	}
}
