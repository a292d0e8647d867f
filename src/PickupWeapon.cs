using Mirror;
using UnityEngine;

/// <summary>
/// Server-side trigger that spawns a weapon for a player entering it and equips it.
/// </summary>
public class PickupWeapon : NetworkBehaviour
{

    public RaycastWeapon weaponPrefab;
    private void OnTriggerEnter(Collider other)
    {
        // Only colliders on objects carrying ActiveWeapon count, and only the server acts, so
        // clients never spawn the weapon themselves.
        if (other.gameObject.GetComponent<ActiveWeapon>() && isServer)
        {
            NetworkIdentity identity = other.gameObject.GetComponentInParent<NetworkIdentity>();

            if (identity != null)
            {
                GameObject weaponObject = Instantiate(weaponPrefab.gameObject);
                NetworkServer.Spawn(weaponObject);
                // The player equips the new weapon, which gives its connection authority over it.
                other.gameObject.GetComponent<ActiveWeapon>().Equip(weaponObject.GetComponent<RaycastWeapon>());
               
                
                Debug.Log("Weapon spawned");
            }
            else
            {
                Debug.LogError("Player object is missing NetworkIdentity component.");
            }
        }
    }
}
