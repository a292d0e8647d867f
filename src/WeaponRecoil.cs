using UnityEngine;

/// <summary>
/// Kicks the owner's aim by the weapon's recoil pattern, one step a shot, and plays the weapon's
/// recoil animation; the pattern starts over once firing stops.
/// </summary>
public class WeaponRecoil : MonoBehaviour
{
    [HideInInspector] public ThridPersonAimController playerCamera;
    [HideInInspector] public Animator rigController;
    [HideInInspector] public float recoilModifier = 1.0f;

    // Degrees each shot kicks the aim up and sideways; the pattern repeats once used up.
    public float[] verticalRecoil;
    public float[] horizontalRecoil;

    private int index;

    public void GenerateRecoil(string weaponName)
    {
        playerCamera.yState.Value -= verticalRecoil[index % verticalRecoil.Length] * recoilModifier;
        playerCamera.xState.Value += horizontalRecoil[index % horizontalRecoil.Length] * recoilModifier;
        index++;

        rigController.Play("weapon_recoil_" + weaponName, 1, 0.0f);
    }

    public void ResetRecoil()
    {
        index = 0;
    }
}
