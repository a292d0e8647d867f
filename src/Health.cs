using Mirror;
using UnityEngine;

/// <summary>
/// Server-owned health; when it reaches zero the owning client asks the server to refill it and
/// move the player to the first start position. The server refuses while health is above zero.
/// </summary>
public class Health : NetworkBehaviour
{
    public GameObject respawn;

    private void Start()
    {
        respawn = GameObject.FindWithTag("Respawn");

    }

    [SyncVar(hook = nameof(OnHealthChanged))]
    public float sync_health = 100f;

    [Server]
    public void AddDamage(float damage)
    {
        sync_health -= damage;
    }

    void OnHealthChanged(float oldHealth, float newHealth)
    {
        // Only the local player's copy sends the command, so one death triggers one restore
        // instead of one per client.
        if (isLocalPlayer && newHealth <= 0)
        {
            Debug.LogWarning("This Died");
            CmdRestoreHealth();
            
        }



    }
   


    [Command]
    private void CmdRestoreHealth()
    {
        if (sync_health > 0)
        {
            return;
        }
        sync_health = 100f;
        TransferPlayer();
    }


    [ClientRpc]
    public void TransferPlayer()
    {
        transform.position = NetworkManager.startPositions[0].position;
        Debug.Log($"pos after: {transform.position}");
    }




}
