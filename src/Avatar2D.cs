/*
 * Builds a fixed catalog of avatar parts in ten dictionaries, one per slot, and draws a user's
 * avatar by setting sprites on the child images of a panel prefab. The constructor fills the
 * catalog, and Init loads the two sprite atlases and the prefab. Init has to run before Load,
 * GetSprite or GetShopSprite, because those use what it loads. Load reads the user's "avatar"
 * array, or fills it from defaultSuits by the user's sex value. Entry i is looked up in
 * itemDicts[i] and drawn on "Image_(i+1)", and any linked second sprite is drawn on Image_11 to
 * Image_13.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;

/// <summary>
/// One catalog entry. Its type is the number of the Image_ child it is drawn on: 1–10 for the main
/// slots, 11–13 for linked sprites. Money is 0, 30, 40 or 60 in the catalog below.
/// </summary>
public class Avatar2DItem {
	public int kind = 0, type = 0, sex = 0;
	public string name = "", shopName = "";
	/// <summary>
	/// When set and its name is non-empty, Load also draws this item's sprite on "Image_" +
	/// linkItem.type. An empty name means the main item has no second sprite.
	/// </summary>
	public Avatar2DItem linkItem = null;
	/// <summary>
	/// Set only on cloth_6 and pants_8, each pointing at the other clothing slot's type (8 and 7)
	/// with an empty name.
	/// </summary>
	public Avatar2DItem linkExcludeItem = null;
	public int money = 0;

	public Avatar2DItem(int k, int t, int s, string n, string sn, Avatar2DItem item, int m = 0) {
		kind = k;
		type = t;
		sex = s;
		name = n;
		shopName = sn;
		linkItem = item;
		money = m;
	}

	/// <summary>
	/// Leaves linkItem null, so Load draws only the main sprite.
	/// </summary>
	public Avatar2DItem(int k, int t, int s, string n, string sn, int m = 0) {
		kind = k;
		type = t;
		sex = s;
		name = n;
		shopName = sn;
		money = m;
	}
	
	/// <summary>
	/// Leaves shopName "" and money 0; used for free face parts and for link targets.
	/// </summary>
	public Avatar2DItem(int k, int t, int s, string n, Avatar2DItem item = null) {
		kind = k;
		type = t;
		sex = s;
		name = n;
		linkItem = item;
	}

	/// <summary>
	/// Name stays "", which makes this a placeholder link that Load skips.
	/// </summary>
	public Avatar2DItem(int k, int t) {
		kind = k;
		type = t;
	}
}

/// <summary>
/// Every instance builds its own copy of the whole catalog in the constructor, independent of Init.
/// </summary>
public class Avatar2D : Singleton<Avatar2D> {

	private SpriteAtlas avatarItemAtlas, shopItemAtlas;
	private GameObject avatarPrefab;

	public Avatar2D() {
		// Slot index and item type always differ by one here: itemDicts[0] holds type 1, up to
		// itemDicts[9] with type 10, matching Image_1 to Image_10 in Load.
		itemDicts[0] = new Dictionary<string, Avatar2DItem>();
		// Runs for i = 1..4 and adds 20 faces: shapes a–e in four colours. Each face links
		// body_color_i with the same number, so face_c_color_2 also shows body_color_2 on
		// Image_11.
		for (int i = 1; i < 5; i++) {
			itemDicts[0].Add("face_a_color_" + i, new Avatar2DItem(1, 1, 2, "face_a_color_" + i, new Avatar2DItem(1, 11, 2, "body_color_" + i)));
			itemDicts[0].Add("face_b_color_" + i, new Avatar2DItem(1, 1, 2, "face_b_color_" + i, new Avatar2DItem(1, 11, 2, "body_color_" + i)));
			itemDicts[0].Add("face_c_color_" + i, new Avatar2DItem(1, 1, 2, "face_c_color_" + i, new Avatar2DItem(1, 11, 2, "body_color_" + i)));
			itemDicts[0].Add("face_d_color_" + i, new Avatar2DItem(1, 1, 2, "face_d_color_" + i, new Avatar2DItem(1, 11, 2, "body_color_" + i)));
			itemDicts[0].Add("face_e_color_" + i, new Avatar2DItem(1, 1, 2, "face_e_color_" + i, new Avatar2DItem(1, 11, 2, "body_color_" + i)));
		}

		itemDicts[1] = new Dictionary<string, Avatar2DItem>();
		itemDicts[1].Add("eyebrow_1", new Avatar2DItem(1, 2, 2, "eyebrow_1"));
		itemDicts[1].Add("eyebrow_2", new Avatar2DItem(1, 2, 2, "eyebrow_2"));
		itemDicts[1].Add("eyebrow_3", new Avatar2DItem(1, 2, 2, "eyebrow_3"));
		itemDicts[1].Add("eyebrow_4", new Avatar2DItem(1, 2, 2, "eyebrow_4"));
		itemDicts[1].Add("eyebrow_5", new Avatar2DItem(1, 2, 2, "eyebrow_5"));

		itemDicts[2] = new Dictionary<string, Avatar2DItem>();
		itemDicts[2].Add("eyes_1", new Avatar2DItem(1, 3, 2, "eyes_1"));
		itemDicts[2].Add("eyes_2", new Avatar2DItem(1, 3, 2, "eyes_2"));
		itemDicts[2].Add("eyes_3", new Avatar2DItem(1, 3, 2, "eyes_3"));
		itemDicts[2].Add("eyes_4", new Avatar2DItem(1, 3, 2, "eyes_4"));
		itemDicts[2].Add("eyes_5", new Avatar2DItem(1, 3, 2, "eyes_5"));

		itemDicts[3] = new Dictionary<string, Avatar2DItem>();
		itemDicts[3].Add("nose_1", new Avatar2DItem(1, 4, 2, "nose_1"));
		itemDicts[3].Add("nose_2", new Avatar2DItem(1, 4, 2, "nose_2"));
		itemDicts[3].Add("nose_3", new Avatar2DItem(1, 4, 2, "nose_3"));
		itemDicts[3].Add("nose_4", new Avatar2DItem(1, 4, 2, "nose_4"));
		itemDicts[3].Add("nose_5", new Avatar2DItem(1, 4, 2, "nose_5"));

		itemDicts[4] = new Dictionary<string, Avatar2DItem>();
		itemDicts[4].Add("mouth_1", new Avatar2DItem(1, 5, 2, "mouth_1"));
		itemDicts[4].Add("mouth_2", new Avatar2DItem(1, 5, 2, "mouth_2"));
		itemDicts[4].Add("mouth_3", new Avatar2DItem(1, 5, 2, "mouth_3"));
		itemDicts[4].Add("mouth_4", new Avatar2DItem(1, 5, 2, "mouth_4"));
		itemDicts[4].Add("mouth_5", new Avatar2DItem(1, 5, 2, "mouth_5"));

		itemDicts[5] = new Dictionary<string, Avatar2DItem>();
		// Hair names ending in _2 link a matching _1 sprite of type 12, e.g. hair_3_2 with
		// hair_3_1 on Image_12. The other hair entries link an empty placeholder, so Image_12
		// stays hidden for them. hair_1_2 and hair_2_2 cost 0; the rest cost 30.
		itemDicts[5].Add("hair_1_2", new Avatar2DItem(1, 6, 1, "hair_1_2", "shop_hair_1", new Avatar2DItem(1, 12, 0, "hair_1_1"), 0));
		itemDicts[5].Add("hair_2_2", new Avatar2DItem(1, 6, 1, "hair_2_2", "shop_hair_2", new Avatar2DItem(1, 12, 0, "hair_2_1"), 0));
		itemDicts[5].Add("hair_3_2", new Avatar2DItem(1, 6, 1, "hair_3_2", "shop_hair_3", new Avatar2DItem(1, 12, 0, "hair_3_1"), 30));
		itemDicts[5].Add("hair_4_2", new Avatar2DItem(1, 6, 1, "hair_4_2", "shop_hair_4", new Avatar2DItem(1, 12, 0, "hair_4_1"), 30));
		itemDicts[5].Add("hair_5", new Avatar2DItem(1, 6, 0, "hair_5", "shop_hair_5", new Avatar2DItem(1, 12), 30));
		itemDicts[5].Add("hair_6", new Avatar2DItem(1, 6, 0, "hair_6", "shop_hair_6", new Avatar2DItem(1, 12), 30));
		itemDicts[5].Add("hair_7", new Avatar2DItem(1, 6, 0, "hair_7", "shop_hair_7", new Avatar2DItem(1, 12), 30));
		itemDicts[5].Add("hair_8_2", new Avatar2DItem(1, 6, 1, "hair_8_2", "shop_hair_8", new Avatar2DItem(1, 12, 0, "hair_8_1"), 30));
		itemDicts[5].Add("hair_9_2", new Avatar2DItem(1, 6, 1, "hair_9_2", "shop_hair_9", new Avatar2DItem(1, 12, 0, "hair_9_1"), 30));
		itemDicts[5].Add("hair_10_2", new Avatar2DItem(1, 6, 1, "hair_10_2", "shop_hair_10", new Avatar2DItem(1, 12, 0, "hair_10_1"), 30));
		itemDicts[5].Add("hair_11_2", new Avatar2DItem(1, 6, 1, "hair_11_2", "shop_hair_11", new Avatar2DItem(1, 12, 0, "hair_11_1"), 30));
		itemDicts[5].Add("hair_12", new Avatar2DItem(1, 6, 0, "hair_12", "shop_hair_12", new Avatar2DItem(1, 12), 30));
		itemDicts[5].Add("hair_13", new Avatar2DItem(1, 6, 0, "hair_13", "shop_hair_13", new Avatar2DItem(1, 12), 30));

		itemDicts[6] = new Dictionary<string, Avatar2DItem>();
		// cloth_1 and cloth_2 cost 0, with sex values 1 and 0; the rest have sex value 2 and cost
		// 60. The same pattern holds for pants_1, pants_2 and the rest of the pants.
		itemDicts[6].Add("cloth_1", new Avatar2DItem(1, 7, 1, "cloth_1", "shop_cloth_1", 0));
		itemDicts[6].Add("cloth_2", new Avatar2DItem(1, 7, 0, "cloth_2", "shop_cloth_2", 0));
		itemDicts[6].Add("cloth_3", new Avatar2DItem(1, 7, 2, "cloth_3", "shop_cloth_3", 60));
		itemDicts[6].Add("cloth_4", new Avatar2DItem(1, 7, 2, "cloth_4", "shop_cloth_4", 60));
		itemDicts[6].Add("cloth_5", new Avatar2DItem(1, 7, 2, "cloth_5", "shop_cloth_5", 60));
		// The exclude link points at type 8 with an empty name.
		itemDicts[6].Add("cloth_6", new Avatar2DItem(1, 7, 2, "cloth_6", "shop_cloth_6", 60) { linkExcludeItem = new Avatar2DItem(1, 8, 2, "") });
		itemDicts[6].Add("cloth_7", new Avatar2DItem(1, 7, 2, "cloth_7", "shop_cloth_7", 60));
		itemDicts[6].Add("cloth_9", new Avatar2DItem(1, 7, 2, "cloth_9", "shop_cloth_9", 60));
		itemDicts[6].Add("cloth_10", new Avatar2DItem(1, 7, 2, "cloth_10", "shop_cloth_10", 60));
		itemDicts[6].Add("cloth_11", new Avatar2DItem(1, 7, 2, "cloth_11", "shop_cloth_11", 60));
		itemDicts[6].Add("cloth_12", new Avatar2DItem(1, 7, 2, "cloth_12", "shop_cloth_12", 60));
		itemDicts[6].Add("cloth_13", new Avatar2DItem(1, 7, 2, "cloth_13", "shop_cloth_13", 60));
		itemDicts[6].Add("cloth_14", new Avatar2DItem(1, 7, 2, "cloth_14", "shop_cloth_14", 60));

		itemDicts[7] = new Dictionary<string, Avatar2DItem>();
		itemDicts[7].Add("pants_1", new Avatar2DItem(1, 8, 1, "pants_1", "shop_pants_1", 0));
		itemDicts[7].Add("pants_2", new Avatar2DItem(1, 8, 0, "pants_2", "shop_pants_2", 0));
		itemDicts[7].Add("pants_3", new Avatar2DItem(1, 8, 2, "pants_3", "shop_pants_3", 60));
		itemDicts[7].Add("pants_4", new Avatar2DItem(1, 8, 2, "pants_4", "shop_pants_4", 60));
		itemDicts[7].Add("pants_5", new Avatar2DItem(1, 8, 2, "pants_5", "shop_pants_5", 60));
		itemDicts[7].Add("pants_7", new Avatar2DItem(1, 8, 2, "pants_7", "shop_pants_7", 60));
		// The exclude link points at type 7 with an empty name.
		itemDicts[7].Add("pants_8", new Avatar2DItem(1, 8, 2, "pants_8", "shop_pants_8", 60) { linkExcludeItem = new Avatar2DItem(1, 7, 2, "") });
		itemDicts[7].Add("pants_9", new Avatar2DItem(1, 8, 2, "pants_9", "shop_pants_9", 60));
		itemDicts[7].Add("pants_10", new Avatar2DItem(1, 8, 2, "pants_10", "shop_pants_10", 60));
		itemDicts[7].Add("pants_11", new Avatar2DItem(1, 8, 2, "pants_11", "shop_pants_11", 60));
		itemDicts[7].Add("pants_12", new Avatar2DItem(1, 8, 2, "pants_12", "shop_pants_12", 60));
		itemDicts[7].Add("pants_13", new Avatar2DItem(1, 8, 2, "pants_13", "shop_pants_13", 60));
		itemDicts[7].Add("pants_14", new Avatar2DItem(1, 8, 2, "pants_14", "shop_pants_14", 60));
		itemDicts[7].Add("pants_15", new Avatar2DItem(1, 8, 2, "pants_15", "shop_pants_15", 60));
		itemDicts[7].Add("pants_16", new Avatar2DItem(1, 8, 2, "pants_16", "shop_pants_16", 60));

		itemDicts[8] = new Dictionary<string, Avatar2DItem>();
		itemDicts[8].Add("hat_3", new Avatar2DItem(1, 9, 2, "hat_3", "shop_hat_3", 40));
		itemDicts[8].Add("hat_5", new Avatar2DItem(1, 9, 2, "hat_5", "shop_hat_5", 40));
		itemDicts[8].Add("hat_7", new Avatar2DItem(1, 9, 2, "hat_7", "shop_hat_7", 40));
		itemDicts[8].Add("hat_9", new Avatar2DItem(1, 9, 2, "hat_9", "shop_hat_9", 40));
		itemDicts[8].Add("hat_10", new Avatar2DItem(1, 9, 2, "hat_10", "shop_hat_10", 40));
		itemDicts[8].Add("hat_11", new Avatar2DItem(1, 9, 2, "hat_11", "shop_hat_11", 40));
		itemDicts[8].Add("hat_12", new Avatar2DItem(1, 9, 2, "hat_12", "shop_hat_12", 40));
		itemDicts[8].Add("hat_13", new Avatar2DItem(1, 9, 2, "hat_13", "shop_hat_13", 40));
		itemDicts[8].Add("hat_14", new Avatar2DItem(1, 9, 2, "hat_14", "shop_hat_14", 40));
		itemDicts[8].Add("hat_15", new Avatar2DItem(1, 9, 2, "hat_15", "shop_hat_15", 40));
		itemDicts[8].Add("hat_16", new Avatar2DItem(1, 9, 2, "hat_16", "shop_hat_16", 40));
		itemDicts[8].Add("hat_17", new Avatar2DItem(1, 9, 2, "hat_17", "shop_hat_17", 40));
		itemDicts[8].Add("hat_18", new Avatar2DItem(1, 9, 2, "hat_18", "shop_hat_18", 40));
		itemDicts[8].Add("hat_19", new Avatar2DItem(1, 9, 2, "hat_19", "shop_hat_19", 40));

		itemDicts[9] = new Dictionary<string, Avatar2DItem>();
		itemDicts[9].Add("glasses_1", new Avatar2DItem(1, 10, 2, "glasses_1", "shop_glasses_1", 40));
		itemDicts[9].Add("glasses_1_a", new Avatar2DItem(1, 10, 2, "glasses_1_a", "shop_glasses_1_a", 40));
		// No price is passed, so this resolves to the constructor without a link, and money stays
		// 0.
		itemDicts[9].Add("glasses_2", new Avatar2DItem(1, 10, 2, "glasses_2", "shop_glasses_2"));
		// Links acc_8_1 of type 13, so Load also draws it on Image_13.
		itemDicts[9].Add("acc_8_2", new Avatar2DItem(1, 10, 2, "acc_8_2", "shop_acc_8", new Avatar2DItem(1, 13, 2, "acc_8_1"), 40));
		itemDicts[9].Add("acc_10", new Avatar2DItem(1, 10, 2, "acc_10", "shop_acc_10", 40));
		itemDicts[9].Add("acc_11", new Avatar2DItem(1, 10, 2, "acc_11", "shop_acc_11", 40));
		itemDicts[9].Add("acc_a", new Avatar2DItem(1, 10, 2, "acc_a", "shop_acc_a", 40));
		itemDicts[9].Add("acc_b", new Avatar2DItem(1, 10, 2, "acc_b", "shop_acc_b", 40));
		itemDicts[9].Add("acc_c", new Avatar2DItem(1, 10, 2, "acc_c", "shop_acc_c", 40));
	}

	void Start() {
	}

	/// <summary>
	/// The new modifier hides the base Init, so this body runs only when called through an
	/// Avatar2D-typed reference. If a resource is not found, Resources.Load returns null and later
	/// sprite lookups fail.
	/// </summary>
	public new void Init() {
		avatarItemAtlas = Resources.Load<SpriteAtlas>("Sprite Atlas/Avatar");
		shopItemAtlas = Resources.Load<SpriteAtlas>("Sprite Atlas/ShopItem");
		avatarPrefab = Resources.Load<GameObject>("Panel_Avatar");
	}

    /// <summary>
    /// Field initializers run before the constructor body, so this array exists when the
    /// constructor fills it, even though it is declared further down.
    /// </summary>
    public Dictionary<string, Avatar2DItem>[] itemDicts = new Dictionary<string, Avatar2DItem>[10];

	/// <summary>
	/// Each row is indexed by the user's sex value in Load and has ten names, one per slot in
	/// itemDicts order. The trailing "" entries are not keys in the hat or glasses dictionaries, so
	/// Image_9 and Image_10 are hidden. Rows 0 and 2 are the same.
	/// </summary>
	public string[][] defaultSuits = new string[][] {
		new string[] {"face_c_color_2", "eyebrow_2", "eyes_2", "nose_1", "mouth_2", "hair_5", "cloth_2", "pants_2", "", ""},
		new string[] {"face_a_color_2", "eyebrow_1", "eyes_1", "nose_4", "mouth_1", "hair_1_2", "cloth_1", "pants_1", "", ""},
		new string[] {"face_c_color_2", "eyebrow_2", "eyes_2", "nose_1", "mouth_2", "hair_5", "cloth_2", "pants_2", "", ""},
	};

	/// <summary>
	/// type is the array index, one below the item's type field: GetItem(5, "hair_5") finds the
	/// entry whose type is 6. It returns null for an unknown name, and an index outside 0–9 throws.
	/// </summary>
	public Avatar2DItem GetItem(int type, string name) {
		if (itemDicts[type].ContainsKey(name))
			return itemDicts[type][name];
		return null;
	}

	/// <summary>
	/// Looks up by atlas sprite name, the item's name field; the shop atlas below is used with
	/// shopName.
	/// </summary>
	public Sprite GetSprite(string name) {
		return avatarItemAtlas.GetSprite(name);
	}

	public Sprite GetShopSprite(string name) {
		return shopItemAtlas.GetSprite(name);
	}

	/// <summary>
	/// With a null root, a fresh panel is created under parent with unit scale at the local origin;
	/// otherwise the given panel is redrawn in place. The returned root is the panel that was
	/// drawn.
	/// </summary>
	public GameObject Load(GameObject root, JSONObject user, Transform parent = null) {
		if (root == null) {
			root = Instantiate(avatarPrefab);
			root.transform.SetParent(parent);
			root.transform.localScale = Vector3.one;
			root.transform.localPosition = Vector3.zero;
		}

		// A missing "avatar" field is added to the passed-in user JSON itself, so the default suit
		// stays on that object for later calls. Without "sex" as well, the panel is returned with
		// nothing changed.
		if (!user.HasField("avatar")) {
			if (user.HasField("sex")) {
				user.AddField("avatar", new JSONObject(JSONObject.Type.ARRAY));
				// The sex value is used directly as a row index into defaultSuits, so only 0–2
				// work.
				string[] suit = defaultSuits[user["sex"].i];
				for (int j = 0; j < suit.Length; j++) {
					user["avatar"].Add(suit[j]);
				}
			}
			else {
				return root;
			}
		}

		// The linked slots show only what this avatar's items link, so an earlier item's second
		// sprite does not stay beside an item without one.
		for (int t = 11; t <= 13; t++) {
			// Image_11, Image_12 and Image_13 must exist under root, because Find's result is used
			// without a null check.
			root.transform.Find("Image_" + t).gameObject.SetActive(false);
		}

		// Entry i uses itemDicts[i], so the list may hold at most ten entries, and the panel needs
		// Image_1 up to Image_(count).
		List<JSONObject> avatar = user["avatar"].list;
		for (int i = 0; i < avatar.Count; i++) {
			string itemName = avatar[i].str;
			Transform itemRoot = root.transform.Find("Image_" + (i + 1));
			// Any name that is not in that slot's dictionary, including "", hides the slot's image
			// instead of failing.
			if (itemDicts[i].ContainsKey(itemName)) {
				Avatar2DItem item = itemDicts[i][itemName];
				itemRoot.gameObject.SetActive(true);
				itemRoot.GetComponent<Image>().sprite = avatarItemAtlas.GetSprite(itemName);
				// Resizes the image's rect to the new sprite's own pixel size, since parts differ
				// in size.
				itemRoot.GetComponent<Image>().SetNativeSize();

				// load master item
				if (item.linkItem != null && item.linkItem.name != "") {
					itemRoot = root.transform.Find("Image_" + item.linkItem.type);
					itemRoot.gameObject.SetActive(true);
					itemRoot.GetComponent<Image>().sprite = avatarItemAtlas.GetSprite(item.linkItem.name);
					itemRoot.GetComponent<Image>().SetNativeSize();
				}
			}
			else {
				itemRoot.gameObject.SetActive(false);
			}
		}

		return root;
	}
}
