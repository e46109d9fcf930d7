/*
 * Draws an on-screen marker for each connected player, living or dead, from the given camera's
 * view. Each marker is a small figure built from rectangles, with two arrow strokes when the
 * player is off screen and a shadowed label showing name and distance. Because it uses GUI calls,
 * it must run during an OnGUI pass.
 */
using GameNetcodeStuff;
using UnityEngine;
namespace UtilityDrone;

internal static class PlayerMarkers
{
    private static GUIStyle? label;
    internal static void Draw(Camera camera, PlayerControllerB? local)
    {
        StartOfRound round=StartOfRound.Instance;
        if(!camera||!round||round.allPlayerScripts==null)return;
        // Built lazily on the first call, because GUI.skin can only be read inside OnGUI, and then
        // reused.
        label??=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontSize=14,richText=false};
        Color color=new(.2f,1f,.3f);
        foreach(PlayerControllerB? player in round.allPlayerScripts)
        {
            // Skips empty slots and disconnected players, keeping only players who are controlled
            // or dead.
            if(!player||player.disconnectedMidGame||(!player.isPlayerControlled&&!player.isPlayerDead))continue;
            Vector3 point=player.transform.position+Vector3.up*1.8f;
            bool body=false;
            // A dead player with no body keeps the point above their transform, so the label says
            // "last position".
            if(player.isPlayerDead&&player.deadBody){if(player.deadBody.bodyParts is {Length:>0} parts&&parts[0])point=parts[0].position;else point=player.deadBody.transform.position;point+=Vector3.up*.4f;body=true;}
            Vector3 view=camera.WorldToViewportPoint(point);
            if(!Rules.Finite(view.x)||!Rules.Finite(view.y)||!Rules.Finite(view.z))continue;
            (float x,float y,bool offscreen)=Rules.PlayerMarker(view.x,view.y,view.z);
            // Viewport y runs bottom-up and GUI y top-down, so y is flipped: y=0.25 at 1080 px
            // gives sy=810.
            float sx=x*Screen.width;float sy=(1-y)*Screen.height;Color original=GUI.color;Color draw=player.isPlayerDead?new Color(1,.2f,.2f):color;
            GUI.color=draw;
            GUI.DrawTexture(new Rect(sx-3,sy-11,6,6),Texture2D.whiteTexture);GUI.DrawTexture(new Rect(sx-3,sy-3,6,9),Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(sx-7,sy-2,3,7),Texture2D.whiteTexture);GUI.DrawTexture(new Rect(sx+4,sy-2,3,7),Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(sx-3,sy+6,2,6),Texture2D.whiteTexture);GUI.DrawTexture(new Rect(sx+1,sy+6,2,6),Texture2D.whiteTexture);
            // Each stroke is rotated ±35° around a tip 22 px toward the screen edge, and the
            // matrix is restored after each so the rotations don't stack.
            if(offscreen){Vector2 dir=new(x-.5f,.5f-y);dir=dir.normalized;Vector2 tip=new(sx,sy)+dir*22;Matrix4x4 matrix=GUI.matrix;GUIUtility.RotateAroundPivot(Mathf.Atan2(dir.y,dir.x)*57.29578f-35,tip);GUI.DrawTexture(new Rect(tip.x-10,tip.y-1,10,2),Texture2D.whiteTexture);GUI.matrix=matrix;GUIUtility.RotateAroundPivot(Mathf.Atan2(dir.y,dir.x)*57.29578f+35,tip);GUI.DrawTexture(new Rect(tip.x-10,tip.y-1,10,2),Texture2D.whiteTexture);GUI.matrix=matrix;}
            GUI.color=original;
            string name=player.playerUsername;if(string.IsNullOrWhiteSpace(name))name="Employee "+player.playerClientId;if(player==local)name+=" (YOU)";if(player.isPlayerDead)name+= body?" [DEAD]":" [DEAD: last position]";
            string text=$"{name}\n{Vector3.Distance(camera.transform.position,point):0} m";
            // The Max keeps the clamp range valid on screens narrower than 250 px.
            Rect rect=new(Mathf.Clamp(sx-120,5,Mathf.Max(5,Screen.width-245)),sy+13,240,42);
            // A black copy offset by 1 px acts as a shadow behind the coloured text.
            label!.normal.textColor=Color.black;GUI.Label(new Rect(rect.x+1,rect.y+1,rect.width,rect.height),text,label);
            label.normal.textColor=draw;GUI.Label(rect,text,label);
        }
    }
}
