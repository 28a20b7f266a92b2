/*
 * Spends a block of electric charge from the part to destroy every tracked interceptor within
 * range. The charge is requested first and refunded when too little arrives. Otherwise chasers in
 * the shared static list in WantedLevelManager are picked by distance, then exploded, removed from
 * that list and destroyed, and the count is reported.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvoRo
{
    public class ModuleEMPDefenser : PartModule
    {
        private const float RequiredEC = 10000f;
        private const float EMPRadius = 10000f; 

        [KSPEvent(guiActive = true, guiName = "DISCHARGE EMP WAVE (10,000 EC)", active = true)]
        public void TriggerEMP()
        {
            int ecID = PartResourceLibrary.Instance.GetDefinition("ElectricCharge").id;
            double drained = part.RequestResource(ecID, RequiredEC);

            // Up to 100 EC short still counts as enough: drawing 9,950 fires the wave, drawing
            // 9,899 does not.
            if (drained < RequiredEC - 100)
            {
                // The charge drawn is handed back, since no wave goes out.
                part.RequestResource(ecID, -drained);
                ScreenMessages.PostScreenMessage("⚡ EMP ERROR: INSUFFICIENT CHARGE (10,000 EC REQ)", 3.5f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }

            int destroyedCount = 0;
            List<GameObject> chasersToRemove = new List<GameObject>();

            // Targets are gathered first and removed in a second loop, since removing from
            // ActiveChasers while enumerating it would throw.
            foreach (GameObject chaser in WantedLevelManager.ActiveChasers)
            {
                if (chaser != null)
                {
                    float dist = Vector3.Distance(part.transform.position, chaser.transform.position);
                    if (dist <= EMPRadius)
                    {
                        chasersToRemove.Add(chaser);
                        destroyedCount++;
                    }
                }
            }

            foreach (GameObject target in chasersToRemove)
            {
                if (target != null)
                {
                    FXMonger.Explode(part, target.transform.position, 20); 
                    WantedLevelManager.ActiveChasers.Remove(target);
                    UnityEngine.Object.Destroy(target);
                }
            }

            ScreenMessages.PostScreenMessage($"⚡ EMP DISCHARGED! {destroyedCount} INTERCEPTORS DISABLED ⚡", 4f, ScreenMessageStyle.UPPER_LEFT);
        }
    }
}
