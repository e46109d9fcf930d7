using System;
using System.Collections.Generic;

namespace UtilityDrone {
  // The drone's looks are data, not code: one Detail is one shape stood at a point, and the painter
  // builds the meshes. Rules only, no Unity anywhere.
  internal static class DetailRules {
    // shapes
    internal const int Box = 0, Cylinder = 1, Sphere = 2;

    // materials, each with a look in Color/Smoothness/Metallic/Glow below
    internal const int Body = 0, Chassis = 1, Metal = 2, Rubber = 3, Glass = 4, Plastic = 5;
    internal const int RedLight = 6, GreenLight = 7, WhiteLight = 8, Infrared = 9, Hazard = 10;
    /// <summary>
    /// One past the highest kind. Color throws for any kind at or above it, while Smoothness,
    /// Metallic and Glow fall back to a default instead.
    /// </summary>
    internal const int KindCount = 11;

    // the paint group a material belongs to: 2 for the chassis, 1 for the body, 0 for none
    internal static int PaintGroup(int kind) {
      switch (kind) {
        case Chassis:
          return 2;
        case Body:
          return 1;
        default:
          return 0;
      }
    }

    /// <summary>
    /// Builds a new three-element RGB array on each call, so a caller may change the result without
    /// touching any other part's colour.
    /// </summary>
    internal static float[] Color(int kind) {
      switch (kind) {
        case Body:
          return new float[] {0.22f, 0.29f, 0.17f};
        case Chassis:
          return new float[] {0.05f, 0.06f, 0.06f};
        case Metal:
          return new float[] {0.46f, 0.48f, 0.5f};
        case Rubber:
          return new float[] {0.025f, 0.025f, 0.027f};
        case Glass:
          return new float[] {0.02f, 0.03f, 0.045f};
        case Plastic:
          return new float[] {0.55f, 0.57f, 0.55f};
        case RedLight:
          return new float[] {1f, 0.06f, 0.03f};
        case GreenLight:
          return new float[] {0.05f, 1f, 0.15f};
        case WhiteLight:
          return new float[] {1f, 1f, 0.92f};
        case Infrared:
          return new float[] {0.55f, 0.02f, 0.02f};
        case Hazard:
          return new float[] {0.8f, 0.62f, 0.08f};
        default:
          throw new ArgumentOutOfRangeException("kind");
      }
    }
    /// <summary>
    /// Body, Chassis, every light and Hazard all take the 0.45 default.
    /// </summary>
    internal static float Smoothness(int kind) {
      switch (kind) {
        case Metal:
          return 0.72f;
        case Glass:
          return 0.95f;
        case Rubber:
          return 0.12f;
        case Plastic:
          return 0.55f;
        default:
          return 0.45f;
      }
    }
    internal static float Metallic(int kind) {
      return kind == Metal ? 0.85f : 0f;
    }
    /// <summary>
    /// Every kind other than Infrared and WhiteLight gets 2.8, the unlit kinds included. Glows is
    /// the test for whether a kind lights up at all.
    /// </summary>
    internal static float Glow(int kind) {
      return kind == Infrared ? 1.2f : kind == WhiteLight ? 2.2f : 2.8f;
    }

    // the camera lens carries its turning point forward; every other part turns about its own position
    internal static float PartForward(string name) {
      // This is an exact, case-sensitive match on the whole name, so a part named any other way
      // gets no forward offset.
      return name == "Camera lens" ? LensForward : 0f;
    }

    // each part's position in the drone's own space, its size, its turn and the rotor it hangs under
    internal readonly struct Detail {
      internal readonly string Name;
      internal readonly int Shape, Kind;
      internal readonly float X, Y, Z, SizeX, SizeY, SizeZ, TurnX, TurnY, TurnZ;
      /// <summary>
      /// Name of the moving part this detail follows, such as a rotor, a landing foot or the camera
      /// housing. Null keeps it on the fixed body.
      /// </summary>
      internal readonly string Rotor;
      internal Detail(string name, int shape, int kind, float x, float y, float z, float sizeX,
          float sizeY, float sizeZ, float turnX = 0f, float turnY = 0f, float turnZ = 0f,
          string rotor = null) {
        Name = name;
        Shape = shape;
        Kind = kind;
        X = x;
        Y = y;
        Z = z;
        SizeX = sizeX;
        SizeY = sizeY;
        SizeZ = sizeZ;
        TurnX = turnX;
        TurnY = turnY;
        TurnZ = turnZ;
        Rotor = rotor;
      }
    }

    // the recording lamp is the camera's own dot, blinking while it records
    internal const string RecordingLight = "Camera recording light";
    internal const float RecordingBlinkSeconds = 2f;

    // lit for the first half of each blink period while piloted
    internal static bool RecordingLit(bool piloted, float time) {
      // C# % keeps the sign of the dividend, so the remainder is shifted by one period and taken
      // again to land in 0..2. At time -0.5 that gives 1.5, unlit; at 4.5 it gives 0.5, lit. A
      // non-finite time is never lit.
      return piloted && Rules.Finite(time) && (((time % RecordingBlinkSeconds) + RecordingBlinkSeconds) %
          RecordingBlinkSeconds) < RecordingBlinkSeconds / 2f;
    }

    // the navigation and flashlight parts are named here
    internal const string NavLight = "Nav light ", AntennaTip = "Antenna tip light";
    internal const string Flashlight = "Flashlight ", FlashlightHead = "Flashlight head";
    internal const float FlashlightMountY = -0.165f, FlashlightMountZ = 0.233f;
    internal const float NavBlinkSeconds = 1f;

    // lit for the first half of each blink period while deployed
    internal static bool NavLit(bool deployed, float time) {
      // Same wrap with a one-second period: 3.2 gives 0.2, lit, and -0.2 gives 0.8, unlit.
      return deployed && Rules.Finite(time) && (((time % NavBlinkSeconds) + NavBlinkSeconds) % NavBlinkSeconds) <
          NavBlinkSeconds / 2f;
    }

    // the light materials glow
    internal static bool Glows(int kind) {
      return kind == RedLight || kind == GreenLight || kind == WhiteLight || kind == Infrared;
    }

    static readonly float[] MotorX = {-0.5445f, 0.561f}; // left, right
    static readonly float[] MotorZ = {0.5585f, -0.547f}; // front, rear
    static readonly float[] ArmX = {-0.3395f, 0.356f}; // the grooves the arms rest in
    static readonly float[] ArmZ = {0.354f, -0.342f};

    // a foot sits under the arm its strut drops from, elsewhere the pads would float
    static readonly float[] LegX = {-0.3805f, 0.3975f};
    static readonly float[] LegZ = {0.3945f, -0.3835f};
    internal const float BodyLeft = -0.36f, BodyRight = 0.377f, BodyFront = 0.394f, BodyBack = -0.383f,
        BodyTop = 0.306f; // the board's measures
    internal const float MiddleX = 0.0085f; // the cameras, the depth sensor, the floor sensor and the flashlight's on its middle line

    // where the lens's turning point sits
    internal const float LensForward = 0.033f;
    /// <summary>
    /// The loops read these as i % 2 for left/right and i / 2 for front/rear. This order must stay
    /// front_left, front_right, rear_left, rear_right to match MotorX, MotorZ, ArmX, ArmZ and LegX,
    /// LegZ.
    /// </summary>
    static readonly string[] Corner = {"front_left", "front_right", "rear_left", "rear_right"};
    /// <summary>
    /// Ends in a space because the corner name is appended, giving for example "Landing foot
    /// front_left". NavLight is joined to the corner the same way.
    /// </summary>
    internal const string Leg = "Landing foot ";
    internal const string Housing = "Front camera housing";

    /// <summary>
    /// Built on the first read of All and kept. Every caller then shares this one array, so
    /// replacing an element changes it for all of them.
    /// </summary>
    static Detail[] all;

    internal static Detail[] All {
      get {
        return all ?? (all = Build());
      }
    }
    static Detail[] Build() {
      var list = new List<Detail>();

      // screws: one at each corner of the top panel, four on the front and four on each side, every one a
      // small Cylinder 1.6cm across and 0.6cm high
      foreach (float sx in new[] {-0.283f, 0.301f})
        foreach (float sz in new[] {-0.305f, 0.309f})
          list.Add(new Detail("Top panel screw", Cylinder, Metal, sx, 0.3105f, sz, 0.016f, 0.006f, 0.016f));
      foreach (float sx in new[] {-0.241f, 0.263f})
        foreach (float y in new[] {0.012f, 0.268f})
          list.Add(new Detail("Front panel screw", Cylinder, Metal, sx, y, 0.399f, 0.016f, 0.006f, 0.016f, 90f));
      // Here sz supplies the X position of each side wall and sx the Z position along it. Two
      // sides, two heights and two screws each make eight, turned 90° about Z.
      foreach (float sz in new[] {0.382f, -0.365f})
        foreach (float y in new[] {0.012f, 0.268f})
          foreach (float sx in new[] {-0.245f, 0.258f})
            list.Add(new Detail("Side panel screw", Cylinder, Metal, sz, y, sx, 0.016f, 0.006f, 0.016f, 0f, 0f,
                90f));

      // the four corner posts
      for (var i = 0; i < 4; i++) {
        // The posts take their front/rear position from LegZ, so they line up with the feet.
        // Centred at 0.0650075 with height 0.070015, each spans 0.03 to 0.100015.
        var x = i % 2 == 0 ? -0.374f : 0.391f;
        var lengthwise = LegZ[i / 2];
        list.Add(new Detail("Corner post " + Corner[i], Box, Chassis, x, 0.0650075f,
            lengthwise, 0.036f, 0.070015f, 0.036f));
      }

      // the GPS puck on the roof
      list.Add(new Detail("GPS puck base", Cylinder, Chassis, -0.215f, 0.314f, 0.245f, 0.075f, 0.012f, 0.075f));
      list.Add(new Detail("GPS puck dome", Sphere, Plastic, -0.215f, 0.321f, 0.245f, 0.062f, 0.022f, 0.062f));

      // the antenna's red tip light
      list.Add(new Detail(AntennaTip, Sphere, RedLight, 0.346f, 0.555f, 0.363f, 0.014f, 0.014f, 0.014f));

      // the two roof vents, each a recess with five slats 15 mm apart
      foreach (float sx in new[] {-0.215f, 0.235f}) {
        // The five slats sit at Z -0.285, -0.27, -0.255, -0.24 and -0.225, so the middle one is on
        // the recess centre of -0.255.
        list.Add(new Detail("Roof vent recess", Box, Rubber, sx, 0.3095f, -0.255f, 0.11f, 0.004f, 0.085f));
        for (var i = 0; i < 5; i++)
          list.Add(new Detail("Roof vent slat", Box, Metal, sx, 0.3125f, -0.285f + i * 0.015f, 0.10f,
              0.006f, 0.008f));
      }

      for (var i = 0; i < 4; i++) {
        var outX = MotorX[i % 2];
        var outZ = MotorZ[i / 2];
        var inX = ArmX[i % 2];
        var inZ = ArmZ[i / 2];
        var dx = outX - inX;
        var dz = outZ - inZ;
        // These local functions capture the variables dx and dz themselves, and they are only
        // called after both are divided by length below. So t - 0.3075 is a distance in metres
        // from the groove along the arm: AlongX(0.405) is 9.75 cm out. Called before that
        // division, they would scale by the arm's full offset instead.
        float AlongX(float t) {
          return inX + dx * (t - 0.3075f);
        }
        float AlongZ(float t) {
          return inZ + dz * (t - 0.3075f);
        }
        // The front-left arm, for example, has dx -0.205 and dz 0.2045, a length of about 0.2896.
        var length = (float)System.Math.Sqrt(dx * dx + dz * dz);
        dx /= length;
        dz /= length;
        // Heading in degrees, measured from +Z toward +X. The front-left arm's unit direction of
        // about (-0.708, 0.706) gives about -45°.
        var yaw = (float)(System.Math.Atan2(dx, dz) * 180.0 / System.Math.PI);

        // a clamp band at the arm's end locks it into the groove
        list.Add(new Detail("Arm clamp " + Corner[i], Box, Metal, AlongX(0.405f), 0.142f, AlongZ(0.405f),
            0.094f, 0.090f, 0.022f, 0f, yaw));

        // the wiring sleeve runs along the arm's own length, with a bolt on either side of it
        list.Add(new Detail("Arm cable " + Corner[i], Cylinder, Rubber, AlongX(0.45f), 0.1885f, AlongZ(0.45f),
            0.016f, 0.200f, 0.016f, 90f, yaw));
        // (dz, -dx) is the arm's direction turned a right angle on the flat, so the two bolts sit
        // 2.4 cm either side of the sleeve.
        foreach (float side in new[] {-0.024f, 0.024f})
          list.Add(new Detail("Arm bolt", Cylinder, Metal, AlongX(0.48f) + dz * side, 0.1855f,
              AlongZ(0.48f) - dx * side, 0.013f, 0.005f, 0.013f));
        // 6.1 cm past the motor's centre, outward along the arm.
        list.Add(new Detail(NavLight + Corner[i], Box, RedLight, outX + dx * 0.061f, 0.135f,
            outZ + dz * 0.061f, 0.026f, 0.014f, 0.008f, 0f, yaw));

        // between the arm's mount and the motor body's bottom lip
        foreach (float y in new[] {0.205f, 0.232f})
          list.Add(new Detail("Motor cooling ring", Cylinder, Metal, outX, y, outZ, 0.13f, 0.007f, 0.13f));

        // the hub turns with its rotor
        list.Add(new Detail("Rotor hub " + Corner[i], Cylinder, Metal, outX, 0.285f, outZ, 0.046f, 0.022f,
            0.046f, 0f, 0f, 0f, "Rotor " + Corner[i]));
      }

      // each foot and its damper move with their landing leg
      for (var i = 0; i < 4; i++) {
        var x = LegX[i % 2];
        var z = LegZ[i / 2];
        list.Add(new Detail("Foot pad " + Corner[i], Box, Rubber, x, -0.311f, z, 0.078f, 0.016f, 0.078f, 0, 0,
            0, Leg + Corner[i]));
        list.Add(new Detail("Leg damper " + Corner[i], Box, Metal, x, -0.215f, z, 0.062f, 0.045f, 0.062f, 0,
            0, 0, Leg + Corner[i]));
      }

      // the two forward ultrasonic sensors and the depth sensor between them
      foreach (float sx in new[] {-0.17f, 0.19f}) {
        list.Add(new Detail("Ultrasonic sensor ring", Cylinder, Metal, sx, -0.100f, 0.237f, 0.042f, 0.012f,
            0.042f, 90f));
        list.Add(new Detail("Ultrasonic sensor mesh", Cylinder, Rubber, sx, -0.100f, 0.2435f, 0.032f, 0.004f,
            0.032f, 90f));
      }
      list.Add(new Detail("Depth sensor window", Box, Glass, MiddleX, -0.100f, 0.234f, 0.07f, 0.02f, 0.006f,
          0, 0, 0));
      // One emitter sits 2.2 cm either side of the middle line, just in front of the window at Z
      // 0.234.
      foreach (float sx in new[] {MiddleX - 0.022f, MiddleX + 0.022f})
        list.Add(new Detail("Depth sensor emitter", Box, Infrared, sx, -0.100f, 0.2375f, 0.008f, 0.008f,
            0.002f));

      // the floor sensor under the belly
      list.Add(new Detail("Floor sensor plate", Box, Rubber, MiddleX, -0.251f, 0.18f, 0.07f, 0.008f, 0.05f,
          0, 0, 0));
      list.Add(new Detail("Floor sensor lens", Cylinder, Glass, MiddleX, -0.256f, 0.18f, 0.024f, 0.006f,
          0.024f));

      // the flashlight, mounted low on the middle line with its barrel pointing forward
      var mountX = MiddleX;
      var mountY = -0.205f;
      list.Add(new Detail("Flashlight barrel", Cylinder, Chassis, mountX, mountY, 0.256f, 0.088f,
          0.050f, 0.088f, 90f, 0f, 0f));
      // Four fins at Z 0.238, 0.246, 0.254 and 0.262.
      for (var i = 0; i < 4; i++)
        list.Add(new Detail("Flashlight fin", Cylinder, Metal, mountX, mountY, 0.238f + i * 0.008f, 0.100f,
            0.004f, 0.100f, 90f, 0f, 0f));

      // a bezel framing the emitter window
      list.Add(new Detail("Flashlight bezel", Cylinder, Metal, mountX, mountY, 0.289f, 0.100f, 0.014f,
          0.100f, 90f, 0f, 0f));
      // 4.6 cm above the barrel's axis, about the barrel's 0.044 radius, so the switch sits on its
      // top.
      list.Add(new Detail("Flashlight switch", Box, Rubber, mountX, mountY + 0.046f, 0.262f, 0.016f, 0.008f,
          0.022f, 0f, 0f, 0f));

      // the emitter window
      list.Add(new Detail("Flashlight emitter", Cylinder, Plastic, mountX, mountY, 0.2975f, 0.016f, 0.002f,
          0.016f, 90f, 0f, 0f));

      // the front camera's hood and recording light, both on the camera housing
      list.Add(new Detail("Camera lens hood", Cylinder, Metal, MiddleX, 0.1215f, 0.611f, 0.152f, 0.024f,
          0.152f, 90f, 0f, 0f, Housing));
      // The hood and the recording light both name Housing as their parent part, so they move with
      // the camera housing rather than the body.
      list.Add(new Detail(RecordingLight, Box, RedLight, 0.105f, 0.205f, 0.601f, 0.012f, 0.012f, 0.004f,
          0, 0, 0, Housing));

      // a vent on each side, a recess with four slats
      foreach (float sx in new[] {-0.271f, 0.288f}) {
        // The slats are pushed 3 mm outward from the recess on whichever side they are on.
        var side = sx < 0f ? -1f : 1f;
        list.Add(new Detail("Cargo vent recess", Box, Rubber, sx, -0.115f, 0f, 0.004f, 0.120f, 0.22f));
        // Slats at Y -0.070, -0.100, -0.130 and -0.160, inside the recess's span of -0.175 to
        // -0.055.
        for (var i = 0; i < 4; i++)
          list.Add(new Detail("Cargo vent slat", Box, Chassis, sx + side * 0.003f, -0.070f - i * 0.030f, 0f,
              0.006f, 0.010f, 0.20f));
      }
      return list.ToArray();
    }
  }
}
