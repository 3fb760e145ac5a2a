using System;
using Godot;
using Ascent.Maps;
using Ascent.UI;

namespace AshCombatCore;

/// <summary>
/// An alert for a colonist caught in a fight inside the Shelter. It is shown
/// only while the gunfire colony alert is not already up. Clicking it moves
/// the camera to the position the Shelter check reports.
/// </summary>
public class ShelterAlertWorker : AlertWorker
{
    public override bool ShouldDisplay()
    {
        try
        {
            return !Gunfire.ColonyAlert && Shelter.ColonyAlert(out _);
        }
        catch { return false; }
    }

    public override void OnClick()
    {
        try
        {
            if (Shelter.ColonyAlert(out Vector3 pos))
                CameraManager.OverridePositionAndRotation(pos, null, null, false);
        }
        catch (Exception ex) { CombatCoreMod.Log("shelter alert: camera failed: " + ex.Message); }
    }
}
