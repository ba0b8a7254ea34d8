using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

[System.Serializable]
public class BoxEvent : UnityEvent<int> { }


// on pointer enter => select, app imediately sets highlight color
// on pointer exit => deselect, app sets normal color again
//                    unless it was selected.
public class Box : MonoBehaviour,
                  IPointerEnterHandler,
                  IPointerExitHandler
{

    /// <summary>
    /// Invoked by Drag with the dropped tile's objIndex.
    /// </summary>
    public BoxEvent onEndDrag = new BoxEvent();
    [SerializeField]
    public int objIndex;


    void Start(){

    }

	/// <summary>
	/// Drag finds its drop target through this selection. The dragged tile must not block raycasts,
	/// or the box never receives the enter event.
	/// </summary>
	public void OnPointerEnter(PointerEventData eventData)
    {
        if (EventSystem.current)
            EventSystem.current.SetSelectedGameObject(gameObject);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Clearing on exit means a drop outside every box finds no target.
        if (EventSystem.current)
            EventSystem.current.SetSelectedGameObject(null);
    }
}
