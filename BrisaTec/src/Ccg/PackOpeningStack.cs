using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using Caldavo;

namespace BrisaTec.Ccg{
	/// <summary>
	/// Count of packs still on the stack; the top pack's art is hidden at 0 and shown again once a
	/// flown-back pack brings it above 0.
	/// </summary>
	public class PackOpeningStack:MonoBehaviour{
		public int Quantity;
		public Text Label;
		public Transform PackParent;

		GUID itemTypeGuid;
		CardPack stackPack;
		CardPack draggingPack;
		Dangly dangly;
		/// <summary>
		/// Reset on pointer down and set on drag begin, so a click that ends a drag does not also
		/// auto-open a pack.
		/// </summary>
		bool pointerDraggedInClickAction;
		int flyingBackPacks;//number of packs that are currently in-flight, trying to drop back down on the stack

		/// <summary>
		///   Returns a card pack that is being dragged in the GUI.
		/// </summary>
		public CardPack DraggingPack => draggingPack;

		/// <summary>
		///   Get the type GUID of the cardpacks in this stack.
		/// </summary>
		public GUID ItemTypeGuid => stackPack.ItemTypeGuid;

		/// <summary>
		///   Start position used when a card pack is dragged in the GUI, calculated from the stack position.
		/// </summary>
		Vector3 getStartDragPosition(){
			// The drag plane sits PackDragHeight units toward -Z from the stack, so a dragged pack
			// hovers in front of it.
			return transform.position - PackOpeningController.Instance.PackDragHeight*Vector3.forward;
		}

		/// <summary>
		///   Must be called after instantiating bypassing Awake() in order to set the GUID.
		///   Cardpacks drop down on top of each other in the stack.
		/// </summary>
		public void Initialize(GUID itemTypeGuid){
			this.itemTypeGuid = itemTypeGuid;
			stackPack = createPack();
			hookupPackEvents(stackPack);
		}

		void OnDestroy(){
			unhookPackEvents(stackPack);
			GameObjectUtil.SafeDestroy(ref stackPack);
			GameObjectUtil.SafeDestroy(ref draggingPack);
		}

		CardPack createPack(){
			CardPack pack = Instantiate(GameDatabase.Instance.prefabs.CardPack, PackParent, false);
			pack.Initialize(itemTypeGuid);
			return pack;
		}

		static void enablePackColliders(CardPack pack, bool enable){
			foreach(TouchableGraphic i in pack.GetComponentsInChildren<TouchableGraphic>())
				i.raycastTarget = enable;
			foreach(MeshCollider i in pack.GetComponentsInChildren<MeshCollider>())
				i.enabled = enable;
		}

		#region Event hookup

		void hookupPackEvents(CardPack pack){
			if(!XDebug.Verify(pack != null))
				return;
			pack.OnBeginDragEvent += OnPackBeginDrag;
			pack.OnDragEvent += OnPackDrag;
			pack.OnEndDragEvent += OnPackEndDrag;
			pack.OnPointerClickEvent += OnPackClick;
			pack.OnPointerDownEvent += OnPackPointerDown;
			pack.OnPointerUpEvent += OnPackPointerUp;
		}

		void unhookPackEvents(CardPack pack){
			if(pack != null){
				pack.OnBeginDragEvent -= OnPackBeginDrag;
				pack.OnDragEvent -= OnPackDrag;
				pack.OnEndDragEvent -= OnPackEndDrag;
				pack.OnPointerClickEvent -= OnPackClick;
				pack.OnPointerDownEvent -= OnPackPointerDown;
				pack.OnPointerUpEvent -= OnPackPointerUp;
			}
		}

		#endregion

		#region Actions

		/// <summary>
		///   Moves card pack from the top of this stack to `draggingPack` variable.
		///   Creates a new top card pack.
		///   Used by both drag and click actions.
		/// </summary>
		void pickUpDraggingPack(){
			//just in case we have another dragging pack - kill it, we won't be able to track it anymore
			if(!XDebug.Verify(draggingPack == null))
				GameObjectUtil.SafeDestroy(ref draggingPack);
			GlobalSingleton<AudioData>.Instance.PackOpeningClickPack?.Play2D();
			// The stack's current top pack becomes the dragged pack and a fresh pack replaces it,
			// so the stack still shows a pack while one is held.
			draggingPack = stackPack;
			draggingPack.gameObject.SetLayerRecursively(Layers.AboveOverlay);
			draggingPack.transform.parent = null;
			// Colliders and raycast targets are turned off so the held pack does not take pointer
			// events meant for the altar or the stack.
			enablePackColliders(draggingPack, false);
			draggingPack.AnimateDragging(true);
			stackPack = createPack();
			hookupPackEvents(stackPack);
			Quantity--;
			UpdateLabel();
			// The replacement pack still exists at 0 so later flyback can swap into it; only its
			// art is hidden.
			if(Quantity == 0)
				stackPack.Art.SetActive(false);
		}

		/// <summary>
		///   Automatically drags a pack and goes with it to the opening altar.
		/// </summary>
		public void AutoDragAndOpenPack(){
			if(Quantity == 0)//this should never happen because PackOpeningStack instance is hidden if empty, however, just in case
				return;
			PackOpeningController.Instance.LastPackOpeningStack = this;
			pickUpDraggingPack();
			GlobalSingleton<AudioData>.Instance.PackOpeningDragHoverStart?.Play2D();
			// Handlers are removed before the altar takes the pack, so the pack no longer drives
			// this stack's drag or click logic.
			unhookPackEvents(draggingPack);
			PackOpenAltar altar = PackOpeningController.Instance.PackOpenAltar;
			altar.OnThreatenOpen(true);
			altar.AnimatePackToSocketAndOpen(DraggingPack, PackOpeningController.Instance.PackToSocketTimeClick);
			// Ownership passes to the altar; clearing the field keeps OnDestroy and the next
			// pickup from destroying the pack.
			draggingPack = null;
		}

		#endregion

		#region Event handlers

		void OnPackPointerDown(object sender, PointerEventArgs args){
			pointerDraggedInClickAction = false;
		}

		void OnPackPointerUp(object sender, PointerEventArgs args){}

		void OnPackClick(object sender, PointerEventArgs args){
			if(!pointerDraggedInClickAction)
				AutoDragAndOpenPack();
		}

		void OnPackBeginDrag(object sender, PointerEventArgs args){
			pointerDraggedInClickAction = true;
			pickUpDraggingPack();
			draggingPack.transform.position = getStartDragPosition();
			GlobalSingleton<AudioData>.Instance.PackOpeningDragHoverStart?.Play2D();
			GlobalSingleton<AudioData>.Instance.PackOpeningDragHoverLoop?.Play2D();
			if(!XDebug.Verify(dangly == null))
				Destroy(dangly.gameObject);
			dangly = Instantiate(GameDatabase.Instance.prefabs.Dangly, null, false);
			dangly.transform.rotation = Quaternion.LookRotation(Vector3.up, new Vector3(0, 0, -1));
			dangly.Init(DraggingPack.transform, GameDatabase.Instance.uiData.EditorDanglyScaler, new Vector3(0, 0, -1));
			ModalStates.Instance.Set(ModalState.CardPackDragging, this);
			PackOpeningController.Instance.PackOpenAltar.OnPackDragBegin();
		}

		void OnPackDrag(object sender, PointerEventArgs args){
			// The pack follows the pointer on a plane through the start drag position that faces
			// the stack's forward, so its depth stays fixed while dragging.
			Plane plane = new Plane(transform.forward, getStartDragPosition());
			Ray ray = Camera.main.ScreenPointToRay(args.Data.position);
			if(plane.Raycast(ray, out float enter))
				DraggingPack.transform.position = ray.GetPoint(enter);
		}

		void OnPackEndDrag(object sender, PointerEventArgs args){
			GameObjectUtil.SafeDestroy(ref dangly);
			PackOpeningController.Instance.PackOpenAltar.OnPackDragEnd();
			ModalStates.Instance.Clear(ModalState.CardPackDragging);
			DraggingPack.AnimateDragging(false);
			GlobalSingleton<AudioData>.Instance.PackOpeningDragHoverLoop?.Stop();
			// An opened pack now belongs to the altar; only unopened packs fly back.
			if(DraggingPack.Opened){
				unhookPackEvents(draggingPack);
				draggingPack = null;
			} else{
				CardPack flyingBackPack = draggingPack;
				draggingPack = null;
				//play the flying back animation
				flyingBackPacks++;
				float distance = Vector3.Distance(transform.position, flyingBackPack.transform.position);
				float speed = PackOpeningController.Instance.InvalidDropFlyBackSpeed;
				// Flight time is distance over speed, e.g. 3 units at speed 6 takes 0.5 s; a speed
				// of 0 makes the return instant instead of dividing by zero.
				float time = speed != 0 ? distance/speed : 0;
				AnimPath.Node node = new AnimPath.Node(PackParent.position, Quaternion.identity, time);
				// Runs on finish, destroy, disable or cancel, so the counter is always decremented
				// and the pack returns to the stack.
				Action callback = () => {
					GlobalSingleton<AudioData>.Instance.PackOpeningDropPack?.Play2D();
					// The flown-back pack replaces the placeholder top pack created at pickup, so
					// the stack has one top pack, not two.
					GameObjectUtil.SafeDestroy(ref stackPack);
					stackPack = flyingBackPack;
					stackPack.transform.parent = PackParent;
					enablePackColliders(stackPack, true);
					Quantity++;
					flyingBackPacks--;
					UpdateLabel();
					if(Quantity > 0)
						stackPack.Art.SetActive(true);
				};
				AnimPath.Animate(flyingBackPack.gameObject, node.AsEnmerable(), callback, AnimPath.PathFlags.CallFinishOnDestroy|AnimPath.PathFlags.CallFinishOnDisable|AnimPath.PathFlags.CallFinishOnCancel|AnimPath.PathFlags.CallFinishOnAppend|AnimPath.PathFlags.DisallowAppend|AnimPath.PathFlags.DestroyOnDisable|AnimPath.PathFlags.EaseIn);
			}
		}

		public void DestroyIfEmpty(){
			// Destroys the stack only when no packs remain on it and none are still flying back.
			if(Quantity + flyingBackPacks == 0)
				Destroy(gameObject);
		}

		#endregion

		/// <summary>
		///   Updates the label to show current card count.
		/// </summary>
		public void UpdateLabel(){
			Label.text = Localization.Get("CardPack_"+stackPack.ItemTypeName)+": "+Quantity;
		}
	}
}
