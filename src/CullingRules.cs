namespace UtilityDrone {
    /// <summary>
    /// Pure rules behind the few render decisions the drone needs from LethalCulling. The patches
    /// read live state and feed the decision; nothing else branches on the mod.
    /// </summary>
    internal static class CullingRules {
        /// <summary>
        /// Whether culling should follow the drone: only while piloting a drone that is inside
        /// the facility and factory culling is off.
        /// </summary>
        internal static bool FollowDrone(bool cullFactory, bool piloting, bool droneInside) =>
            !cullFactory && piloting && droneInside;

        /// <summary>
        /// Whether to snap to the start room: the culler is on, no room was found, and the
        /// player counts as being in the start room.
        /// </summary>
        internal static bool SnapToStart(bool cullerOn, bool noRoom, bool inStartRoom) =>
            cullerOn && noRoom && inStartRoom;
    }
}
