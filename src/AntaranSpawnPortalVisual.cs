/*
 * Drives the visual for an Antaran spawn portal node. Assigning AntaranSpawnPortalData renames the
 * GameObject after the backend object. Awake makes sure an AntaranPortalAnimationController sits
 * on the same GameObject and caches it, so Awake must run before either Play method. Opening can
 * also spawn an effect prefab supplied beforehand through SetSpawnPortalStartPrefab.
 */
using UnityEngine;
using Backend.Core;

public class AntaranSpawnPortalVisual : NavNodeVisual
{
    private ID<Backend.Galaxy.AntaranSpawnPortal> antaranSpawnPortalData;
    public ID<Backend.Galaxy.AntaranSpawnPortal> AntaranSpawnPortalData
    {
        get
        {
            return antaranSpawnPortalData;
        }
        set
        {
            antaranSpawnPortalData = value;
            this.name = antaranSpawnPortalData.obj.Name;
        }
    }

    private AntaranPortalAnimationController antaranPortalAnimationController;
    private GameObject portalStartPrefab;

    private void Awake()
    {
        if(this.gameObject.GetComponent<AntaranPortalAnimationController>() == null)
        {
            this.gameObject.AddComponent<AntaranPortalAnimationController>();
        }
        antaranPortalAnimationController = this.gameObject.GetComponent<AntaranPortalAnimationController>();
    }

    #region Animation

    public void PlayOpenAnimation(System.Action actionOnEndAnimation = null)
    {
        antaranPortalAnimationController.PlayOpenAnimation(actionOnEndAnimation);

        // With no prefab set, only the controller animation plays. With one, a copy is placed at
        // the portal's local origin with identity rotation and is given an AutoDestroy with a time
        // to live of 5.
        if (portalStartPrefab != null)
        {
            GameObject newGo = GameObject.Instantiate(portalStartPrefab);
            newGo.transform.parent = this.gameObject.transform;

            newGo.transform.localPosition = new Vector3(0, 0, 0);
            newGo.transform.localRotation = new Quaternion(0, 0, 0, 1);

            newGo.gameObject.AddComponent<AutoDestroy>();
            newGo.gameObject.GetComponent<AutoDestroy>().timeToLive = 5;
        }
    }

    public void PlayCloseAnimation(System.Action actionOnEndAnimation = null)
    {
        antaranPortalAnimationController.PlayCloseAnimation(actionOnEndAnimation);
    }

    public void SetSpawnPortalStartPrefab(GameObject portalStartPrefab)
    {
        this.portalStartPrefab = portalStartPrefab;
    }

    #endregion

}
