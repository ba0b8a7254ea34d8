/*
 * Lets a UI object be dragged with the pointer and dropped onto a Box, snapping there, or else
 * sent back to where the drag began. While dragged, its own Canvas is raised to sorting order 20
 * and stops blocking raycasts. That lets a Box underneath receive pointer enter and become the
 * selected object, and OnEndDrag reads that selection to find the drop target.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

	[System.Serializable]
	public class DragEvent : UnityEvent<int> { }

[RequireComponent(typeof(Canvas))]
[RequireComponent(typeof(CanvasGroup))]
[RequireComponent(typeof(GraphicRaycaster))]

	
    public class Drag : MonoBehaviour,
		IBeginDragHandler,
		IDragHandler,
		IEndDragHandler
	{
		[System.NonSerialized]
		public bool dragEnabled = true;
		[SerializeField]
		public int objIndex;
		public DragEvent onBeginDrag = new DragEvent();
		public DragEvent onEndDrag = new DragEvent();
		
		[System.NonSerialized]
		public Box currentBox;
		private Canvas canvas;
		private CanvasGroup canvasGroup;
		
		int startSortingOrder;
		Vector3 startLocalPosition;
		private Vector3 screenPoint;

		private void Awake(){
			canvas = GetComponent<Canvas>();
			canvasGroup = GetComponent<CanvasGroup>();
			startSortingOrder = canvas.sortingOrder;
		}

		void Start(){
		}

		public void OnBeginDrag (PointerEventData eventData){
            if(!dragEnabled){
                // Clearing pointerDrag cancels the drag, so OnDrag and OnEndDrag are not sent to
                // this object.
                eventData.pointerDrag = null; 
                return;
            }

            onBeginDrag.Invoke(objIndex);

            canvasGroup.blocksRaycasts = false;
            canvas.sortingOrder = 20;

            startLocalPosition = transform.localPosition;
        }


		public void OnDrag (PointerEventData eventData){
			transform.position = Input.mousePosition;
        }


		public void OnEndDrag (PointerEventData eventData){
			onEndDrag.Invoke(objIndex);

            GameObject lastSelectedObj = EventSystem.current.currentSelectedGameObject;
			Box lastSelectedBox = lastSelectedObj ? lastSelectedObj.GetComponent<Box>() : null;

			if (lastSelectedBox != null) {
				currentBox = lastSelectedBox;
				canvasGroup.blocksRaycasts = true;
				canvas.sortingOrder = startSortingOrder;
				transform.position = lastSelectedObj.transform.position;
				lastSelectedBox.onEndDrag.Invoke(objIndex);
			}
			else {
				Restore();
			}
		}
		
		/// <summary>
		/// With reset true, currentBox is cleared and the object returns to its parent's local
		/// origin instead of its drag start.
		/// </summary>
		public void Restore(bool reset = false){
			if (reset) {
				currentBox = null;
				startLocalPosition = Vector3.zero;
			}
			canvasGroup.blocksRaycasts = true;
			canvas.sortingOrder = startSortingOrder;
			transform.localPosition = startLocalPosition;
		}
	}
