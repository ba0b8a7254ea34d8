/*
 * Image whose raycast hits are limited to a Collider2D on the same object, fetched once in Awake.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColliderImage : Image 
{
    // in case people lazy to reference it
    Collider2D _collider;
    protected override void Awake()
    {
        _collider = GetComponent<Collider2D>();
    }
    public override bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        return _collider.OverlapPoint(screenPoint);
    }
}
