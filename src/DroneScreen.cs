/*
 * Draws full-screen IMGUI overlays for the drone feed. Draw layers a vignette, flickering noise,
 * rolling scanlines and a sweeping band; DrawTint fills the screen with one color; DrawSignal
 * draws dark, noisy signal loss. Every method draws only during Repaint events and restores
 * GUI.color afterwards. Build creates the textures on first need and keeps them in static fields
 * with HideAndDontSave.
 */
using System;
using UnityEngine;

namespace UtilityDrone
{
	internal static class DroneScreen
	{
		/// <summary>
		/// Noise textures are 128×128, and NoisePixel makes each noise texel cover 2 screen pixels.
		/// On a 1920-wide screen the UV width is 1920/256 = 7.5, so the texture repeats 7.5 times
		/// across the screen.
		/// </summary>
		private const int NoiseSize=128,NoiseFrames=6,NoisePixel=2;
		private static Texture2D[] noise;
		private static Texture2D scanline,band,corners;
		internal static void Draw(float strength,float charge,float fade=1f,float burst=0f)
		{
			// A non-finite burst counts as 0, and fade is clamped to 0–1.
			fade=Mathf.Clamp01(fade);burst=Rules.Finite(burst)?Mathf.Clamp01(burst):0f;
			strength=ScreenRules.Strength(strength);
			// Drawing only on Repaint keeps layout and input events from drawing the overlay
			// again.
			if((strength<=0f&&burst<=0f)||Event.current.type!=EventType.Repaint)
			{
				return;
			}
			Build();
			Rect screen=new Rect(0,0,Screen.width,Screen.height);Color old=GUI.color;
			double time=Time.realtimeSinceStartupAsDouble;
			GUI.color=new Color(0,0,0,ScreenRules.Corners*strength*fade);
			GUI.DrawTexture(screen,corners);
			GUI.color=new Color(1,1,1,(ScreenRules.StaticAlpha(strength,charge)+burst*ScreenRules.BumpStatic)*fade);
			// Picks a random frame and a random UV offset on each repaint so the static flickers.
			Texture2D texture=noise[UnityEngine.Random.Range(0,NoiseFrames)];
			float pixel=Screen.width/(float)(NoiseSize*NoisePixel),pixelHeight=Screen.height/(float)(NoiseSize*NoisePixel);
			GUI.DrawTextureWithTexCoords(screen,texture,new Rect(UnityEngine.Random.value,
				UnityEngine.Random.value,pixel,pixelHeight));
			GUI.color=new Color(0,0,0,ScreenRules.Scanlines*strength*fade);
			// scanY cycles from 0 to 1 every ScanlineRollSeconds. A UV height of Screen.height/3
			// repeats the 3-texel texture so each texel spans one screen pixel, giving one dark
			// line every 3 pixels.
			float scanY=(float)(time/ScreenRules.ScanlineRollSeconds%1);
			GUI.DrawTextureWithTexCoords(screen,scanline,new Rect(0,scanY,1,Screen.height/3f));
			float sweep=(float)(time/ScreenRules.BandSeconds%1);float height=Screen.height*.18f;
			GUI.color=new Color(.8f,1,.85f,ScreenRules.Band*strength*fade);
			// The band's top moves from -height to Screen.height, so it enters and leaves fully
			// off screen. At 1080 pixels the band is 194.4 tall and travels from y=-194.4 to
			// y=1080.
			GUI.DrawTexture(new Rect(0,sweep*(Screen.height+height)-height,Screen.width,height),band);
			GUI.color=old;
		}
		internal static void DrawTint(Color color)
		{
			if(color.a<=0f||Event.current.type!=EventType.Repaint)
			{
				return;
			}
			Color old=GUI.color;GUI.color=color;
			GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);
			GUI.color=old;
		}
		internal static void DrawSignal(float amount)
		{
			amount=Rules.Finite(amount)?Mathf.Clamp01(amount):0f;
			if(amount<=0f||Event.current.type!=EventType.Repaint)return;
			Build();Rect screen=new Rect(0,0,Screen.width,Screen.height);Color old=GUI.color;
			GUI.color=new Color(.02f,.03f,.02f,amount);GUI.DrawTexture(screen,Texture2D.whiteTexture);
			GUI.color=new Color(1,1,1,.75f*amount);Texture2D texture=noise[UnityEngine.Random.Range(0,NoiseFrames)];
			float pixel=Screen.width/(float)(NoiseSize*NoisePixel),pixelHeight=Screen.height/(float)(NoiseSize*NoisePixel);
			GUI.DrawTextureWithTexCoords(screen,texture,new Rect(UnityEngine.Random.value,
				UnityEngine.Random.value,pixel,pixelHeight));
			GUI.color=old;
		}
		private static void Build()
		{
			if(noise!=null&&scanline&&band&&corners)
			{
				return;
			}
			corners=NeedleBuff.Vignette();
			// The fixed seed makes every rebuild produce the same frames. Each pixel is fully
			// opaque about 3% of the time and otherwise has alpha r×0.55; brightness is 1 or 0.15
			// with equal odds.
			System.Random random=new System.Random(1337);noise=new Texture2D[NoiseFrames];
			for(int i=0;i<NoiseFrames;i++)
			{
				Texture2D texture=Texture(NoiseSize,NoiseSize,TextureWrapMode.Repeat);Color[] pixels=new Color[NoiseSize*NoiseSize];
				for(int k=0;k<pixels.Length;k++)
				{
					float r=(float)random.NextDouble();float alpha=r>.97f?1:r*.55f;
					float value=random.NextDouble()<.5?1:.15f;pixels[k]=new Color(value,value,value,alpha);
				}
				texture.SetPixels(pixels);texture.Apply(false);noise[i]=texture;
			}
			scanline=Texture(1,3,TextureWrapMode.Repeat);
			scanline.SetPixels(new[]{new Color(1,1,1,1),new Color(1,1,1,0),new Color(1,1,1,0)});scanline.Apply(false);
			band=Texture(1,32,TextureWrapMode.Clamp);Color[] sweep=new Color[32];
			for(int i=0;i<sweep.Length;i++)
			{
				// The sine from 0 to π gives alpha 0 at both ends and 1 in the middle, and
				// bilinear filtering smooths it.
				float value=Mathf.Sin(i/31f*Mathf.PI);sweep[i]=new Color(1,1,1,value);
			}
			band.SetPixels(sweep);band.filterMode=FilterMode.Bilinear;band.Apply(false);
		}
		/// <summary>
		/// Textures have no mipmaps and use point filtering unless a caller changes it.
		/// </summary>
		private static Texture2D Texture(int width,int height,TextureWrapMode wrap)
		{
			Texture2D texture=new Texture2D(width,height,TextureFormat.RGBA32,false)
			{
				hideFlags=HideFlags.HideAndDontSave,
				wrapMode=wrap,filterMode=FilterMode.Point
			};
			return texture;
		}
	}
}
