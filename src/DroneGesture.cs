namespace UtilityDrone;

// One button, two uses: a quick tap opens the drone's cargo window;
// holding it for a second picks the drone up.
enum DroneGestureAction { None, OpenCargo, PickUp }

sealed class DroneGesture
{
	/// <summary>
	/// ulong.MaxValue marks "no gesture"; a drone with that id could never be targeted.
	/// </summary>
	ulong target = ulong.MaxValue;
	float started;
	bool completed;

	/// <summary>
	/// Stays true after a pickup until the button is released.
	/// </summary>
	internal bool Started => target != ulong.MaxValue;
	// Goes from 0 to 1 over the hold.
	internal float Progress(float now) => Started && !completed ? System.Math.Max(0f, System.Math.Min(1f, now - started)) : 0f;

	internal void Cancel()
	{
		target = ulong.MaxValue;
		completed = false;
	}

	internal DroneGestureAction Tick(ulong aimed, bool pressed, bool held, bool released, float now)
	{
		// Look away from the gesture's drone, or into another one, and the gesture is over.
		if (aimed == ulong.MaxValue || (target != ulong.MaxValue && target != aimed))
		{
			Cancel();
			return DroneGestureAction.None;
		}

		if (pressed)
		{
			// A new press restarts the hold, even on the same drone.
			target = aimed;
			started = now;
			completed = false;
		}
		if (target == ulong.MaxValue)
			return DroneGestureAction.None;

		// Once a second is up with the button still down (or let go this frame), the drone is picked up.
		if (!completed && now - started >= 1f)
		{
			// Set even when the button is already up, so a late release can no longer count as a
			// tap.
			completed = true;
			if (held || released)
			{
				// Releasing on the frame the second is up still picks up rather than opening
				// cargo.
				if (released)
					Cancel();
				return DroneGestureAction.PickUp;
			}
		}

		if (released)
		{
			bool tap = !completed;
			Cancel();
			return tap ? DroneGestureAction.OpenCargo : DroneGestureAction.None;
		}

		// The button is no longer down: the gesture ends.
		if (!held)
			Cancel();
		return DroneGestureAction.None;
	}
}
