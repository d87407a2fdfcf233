/*
 * A runtime-built popup stores character looks in a 5x4 grid of slots and applies them later. F6
 * toggles it, and Escape or a click on the dim backdrop closes it. The first open builds the
 * canvas once, and each open redraws the slots from the save data that Awake loads through
 * PresetStorage. Saving copies the local player's current customization into a slot, then a
 * coroutine renders the passport dummy camera into a PNG stored as Base64 before the whole file
 * goes to PresetStorage.Save. Loading pushes the stored values through the CharacterCustomization
 * setters, and each rename also saves the whole file.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PeakPresets
{
    public class PresetsWindow : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so if more than one component wakes, the last one to wake is the one
        /// exposed here.
        /// </summary>
        public static PresetsWindow Instance { get; private set; }

        /// <summary>
        /// Columns times Rows gives the 20 slot widgets, and RefreshSlot uses the same indices into
        /// _data.slots, so the loaded file must hold at least that many slots.
        /// </summary>
        private const int Columns = 5;
        private const int Rows = 4;
        /// <summary>
        /// Only limits typing in the rename field through InputField.characterLimit. Names already
        /// in the loaded file are shown as stored.
        /// </summary>
        private const int NameCharLimit = 16;

        /// <summary>
        /// Widget handles for one grid cell, filled by BuildSlot and kept so that refresh and
        /// rename code can reach them without searching the hierarchy.
        /// </summary>
        private class SlotUI
        {
            public GameObject root;
            public RawImage photo;
            public Image emptyBg;
            public Text nameText;
            public InputField nameInput;
            public Button saveButton;
            public Button loadButton;
            public Text saveText;
            public Text loadText;
            /// <summary>
            /// Created on the first decoded photo and reused on later refreshes of the same slot,
            /// with LoadImage resizing it to the PNG each time.
            /// </summary>
            public Texture2D photoTexture;
        }

        /// <summary>
        /// The whole save file. Every edit mutates it in place, and each save writes all of it
        /// again.
        /// </summary>
        private PresetSaveFile _data;
        private GameObject _canvasRoot;
        private GameObject _panel;
        private SlotUI[] _slotUis;
        private Text _titleText;
        private Text _backText;
        private Text _statusText;
        /// <summary>
        /// Holds the pending clear, so a new message can stop it and restart the three-second timer
        /// instead of having an older timer blank the new text early.
        /// </summary>
        private Coroutine _statusRoutine;
        /// <summary>
        /// Set at the start of BuildUI. It keeps construction to a single run and makes
        /// RefreshLanguage return early while no widgets exist.
        /// </summary>
        private bool _built;

        private Font _font;
        private Sprite _uiSprite;

        private void Awake()
        {
            Instance = this;
            _data = PresetStorage.Load();
            // The event is static, so OnDestroy removes this handler to stop the event from
            // calling into a destroyed component.
            LocalizedText.OnLangugageChanged += RefreshLanguage;
        }

        private void OnDestroy()
        {
            LocalizedText.OnLangugageChanged -= RefreshLanguage;
        }

        /// <summary>
        /// Rewrites the fixed labels, then re-runs RefreshSlot for each slot, because unnamed slots
        /// show a "Preset N" fallback that also comes from Loc.T.
        /// </summary>
        private void RefreshLanguage()
        {
            if (!_built)
            {
                return;
            }
            if (_titleText != null)
            {
                _titleText.text = Loc.T("ПРЕСЕТИ", "PRESETS");
            }
            if (_backText != null)
            {
                _backText.text = Loc.T("Назад", "Back");
            }
            for (int i = 0; i < _slotUis.Length; i++)
            {
                SlotUI ui = _slotUis[i];
                if (ui == null)
                {
                    continue;
                }
                if (ui.saveText != null)
                {
                    ui.saveText.text = Loc.T("Сейв", "Save");
                }
                if (ui.loadText != null)
                {
                    ui.loadText.text = Loc.T("Луд", "Load");
                }
                RefreshSlot(i);
            }
        }

        /// <summary>
        /// F6 is checked first, so a frame with both keys pressed only toggles. Escape closes the
        /// popup only while the canvas is active.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F6))
            {
                Toggle();
            }
            else if (_canvasRoot != null && _canvasRoot.activeSelf && Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
        }

        /// <summary>
        /// False before the first build, because the canvas does not exist yet.
        /// </summary>
        public bool IsOpen
        {
            get { return _canvasRoot != null && _canvasRoot.activeSelf; }
        }

        public void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// The UI is built lazily on first use, and every showing refreshes all slots so they match
        /// _data at that moment.
        /// </summary>
        public void Open()
        {
            if (!_built)
            {
                BuildUI();
            }
            _canvasRoot.SetActive(true);
            RefreshAllSlots();
        }

        /// <summary>
        /// The null check lets public callers close before anything has been built.
        /// </summary>
        public void Close()
        {
            if (_canvasRoot != null)
            {
                _canvasRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Tries the built-in Arial.ttf and falls back to LegacyRuntime.ttf when that returns null.
        /// Whichever loads is cached for every later label.
        /// </summary>
        private Font GetFont()
        {
            if (_font != null)
            {
                return _font;
            }
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (_font == null)
            {
                _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            return _font;
        }

        // Unity's built-in 9-slice UI sprite, cached after first use.
        private Sprite GetUiSprite()
        {
            if (_uiSprite != null)
            {
                return _uiSprite;
            }
            _uiSprite = Resources.GetBuiltinResource<Sprite>("UISprite.psd");
            return _uiSprite;
        }

        /// <summary>
        /// Children draw in sibling order, so the full-screen Dim button comes first and the Panel
        /// second: the panel covers it and takes clicks inside its rectangle, while clicks outside
        /// reach the backdrop and close the popup.
        /// </summary>
        private void BuildUI()
        {
            // Set before any object is created, so Open never starts a second build.
            _built = true;

            _canvasRoot = new GameObject("PeakPresets_Canvas");
            // The canvas survives scene loads, which is what lets the single build stay valid for
            // the whole session.
            UnityEngine.Object.DontDestroyOnLoad(_canvasRoot);

            Canvas rootCanvas = _canvasRoot.AddComponent<Canvas>();
            rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this overlay above overlay canvases that have lower
            // orders.
            rootCanvas.sortingOrder = 5000;
            CanvasScaler scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // All the pixel sizes below are in 1920x1080 reference units and scale with the real
            // screen.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            _canvasRoot.AddComponent<GraphicRaycaster>();

            GameObject dimGo = CreatePanel(_canvasRoot.transform, "Dim", new Color(0f, 0f, 0f, 0.65f));
            StretchFull(dimGo.GetComponent<RectTransform>());
            Button dimButton = dimGo.AddComponent<Button>();
            // No transition, so the backdrop does not tint on hover or press.
            dimButton.transition = Selectable.Transition.None;
            dimButton.onClick.AddListener(Close);

            _panel = CreatePanel(_canvasRoot.transform, "Panel", new Color(0.12f, 0.12f, 0.14f, 0.97f));
            RectTransform panelRect = _panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(1150f, 780f);
            panelRect.anchoredPosition = Vector2.zero;

            // The Text child is kept so RefreshLanguage can relabel the button later.
            GameObject backGo = CreateButton(_panel.transform, "BackButton", Loc.T("Назад", "Back"), new Color(0.85f, 0.4f, 0.15f));
            RectTransform backRect = backGo.GetComponent<RectTransform>();
            backRect.anchorMin = new Vector2(0f, 1f);
            backRect.anchorMax = new Vector2(0f, 1f);
            backRect.pivot = new Vector2(0f, 1f);
            backRect.anchoredPosition = new Vector2(24f, -24f);
            backRect.sizeDelta = new Vector2(140f, 50f);
            backGo.GetComponent<Button>().onClick.AddListener(Close);
            _backText = backGo.GetComponentInChildren<Text>();

            GameObject titleGo = CreateText(_panel.transform, "Title", Loc.T("ПРЕСЕТИ", "PRESETS"), 34, TextAnchor.MiddleCenter);
            _titleText = titleGo.GetComponent<Text>();
            RectTransform titleRect = titleGo.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0.5f, 1f);
            titleRect.anchorMax = new Vector2(0.5f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -30f);
            titleRect.sizeDelta = new Vector2(500f, 50f);

            GameObject gridGo = new GameObject("Grid", typeof(RectTransform));
            gridGo.transform.SetParent(_panel.transform, false);
            RectTransform gridRect = gridGo.GetComponent<RectTransform>();
            gridRect.anchorMin = new Vector2(0.5f, 0.5f);
            gridRect.anchorMax = new Vector2(0.5f, 0.5f);
            gridRect.pivot = new Vector2(0.5f, 0.5f);
            gridRect.anchoredPosition = new Vector2(0f, -20f);
            // Five 196-wide cells plus four 14 gaps make 1036, and four 150-tall rows plus three
            // gaps make 642, so the grid fits inside 1080x660.
            gridRect.sizeDelta = new Vector2(1080f, 660f);

            GridLayoutGroup grid = gridGo.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(196f, 150f);
            grid.spacing = new Vector2(14f, 14f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = Columns;
            grid.childAlignment = TextAnchor.UpperCenter;

            // Slots are built in index order, and the grid lays them out left to right, top to
            // bottom: index 5 starts the second row.
            _slotUis = new SlotUI[Columns * Rows];
            for (int i = 0; i < _slotUis.Length; i++)
            {
                _slotUis[i] = BuildSlot(gridGo.transform, i);
            }

            // Starts empty; SetStatus fills it and ClearStatusAfterDelay empties it.
            GameObject statusGo = CreateText(_panel.transform, "Status", "", 18, TextAnchor.MiddleCenter);
            _statusText = statusGo.GetComponent<Text>();
            RectTransform statusRect = statusGo.GetComponent<RectTransform>();
            statusRect.anchorMin = new Vector2(0.5f, 0f);
            statusRect.anchorMax = new Vector2(0.5f, 0f);
            statusRect.pivot = new Vector2(0.5f, 0f);
            statusRect.anchoredPosition = new Vector2(0f, 14f);
            statusRect.sizeDelta = new Vector2(900f, 30f);
        }

        /// <summary>
        /// Does nothing before the UI is built. Errors show in a red tint and other messages in
        /// green.
        /// </summary>
        private void SetStatus(string message, bool isError)
        {
            if (_statusText == null)
            {
                return;
            }
            _statusText.text = message;
            _statusText.color = isError ? new Color(1f, 0.45f, 0.4f) : new Color(0.55f, 1f, 0.55f);
            if (_statusRoutine != null)
            {
                StopCoroutine(_statusRoutine);
            }
            _statusRoutine = StartCoroutine(ClearStatusAfterDelay());
        }

        /// <summary>
        /// WaitForSeconds counts scaled game time, so the message stays until three scaled seconds
        /// have passed.
        /// </summary>
        private System.Collections.IEnumerator ClearStatusAfterDelay()
        {
            yield return new WaitForSeconds(3f);
            if (_statusText != null)
            {
                _statusText.text = "";
            }
        }

        /// <summary>
        /// Anchors split the cell vertically: the picture area runs from 35 to 98 percent, the name
        /// strip from 19 to 35, and the buttons fill the bottom 19 percent in two halves. The photo
        /// and its placeholder share one rectangle, and so do the name label and the hidden input
        /// field.
        /// </summary>
        private SlotUI BuildSlot(Transform parent, int index)
        {
            SlotUI ui = new SlotUI();

            GameObject root = new GameObject("Slot_" + index, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            ui.root = root;
            Image rootImage = root.AddComponent<Image>();
            rootImage.sprite = GetUiSprite();
            rootImage.type = Image.Type.Sliced;
            rootImage.color = new Color(0.22f, 0.22f, 0.25f, 1f);

            GameObject photoGo = new GameObject("Photo", typeof(RectTransform));
            photoGo.transform.SetParent(root.transform, false);
            RectTransform photoRect = photoGo.GetComponent<RectTransform>();
            photoRect.anchorMin = new Vector2(0.1f, 0.35f);
            photoRect.anchorMax = new Vector2(0.9f, 0.98f);
            photoRect.offsetMin = Vector2.zero;
            photoRect.offsetMax = Vector2.zero;
            ui.photo = photoGo.AddComponent<RawImage>();
            ui.photo.color = Color.white;
            // Stays hidden until RefreshSlot decodes a stored photo.
            photoGo.SetActive(false);

            GameObject emptyGo = new GameObject("Empty", typeof(RectTransform));
            emptyGo.transform.SetParent(root.transform, false);
            RectTransform emptyRect = emptyGo.GetComponent<RectTransform>();
            emptyRect.anchorMin = new Vector2(0.1f, 0.35f);
            emptyRect.anchorMax = new Vector2(0.9f, 0.98f);
            emptyRect.offsetMin = Vector2.zero;
            emptyRect.offsetMax = Vector2.zero;
            ui.emptyBg = emptyGo.AddComponent<Image>();
            ui.emptyBg.color = new Color(0.16f, 0.16f, 0.18f, 1f);

            GameObject nameGo = new GameObject("Name", typeof(RectTransform));
            nameGo.transform.SetParent(root.transform, false);
            RectTransform nameRect = nameGo.GetComponent<RectTransform>();
            nameRect.anchorMin = new Vector2(0f, 0.19f);
            nameRect.anchorMax = new Vector2(1f, 0.35f);
            nameRect.offsetMin = Vector2.zero;
            nameRect.offsetMax = Vector2.zero;
            ui.nameText = nameGo.AddComponent<Text>();
            ui.nameText.font = GetFont();
            ui.nameText.fontSize = 16;
            ui.nameText.alignment = TextAnchor.MiddleCenter;
            ui.nameText.color = Color.white;
            // Slots are numbered from one, so index 0 reads "Preset 1".
            ui.nameText.text = Loc.T("Пресет ", "Preset ") + (index + 1);

            Button nameButton = nameGo.AddComponent<Button>();
            nameButton.transition = Selectable.Transition.None;
            // The lambda captures this call's index parameter, so each cell's handler targets its
            // own slot.
            nameButton.onClick.AddListener(() => StartRename(index));

            GameObject inputGo = new GameObject("NameInput", typeof(RectTransform));
            inputGo.transform.SetParent(root.transform, false);
            RectTransform inputRect = inputGo.GetComponent<RectTransform>();
            inputRect.anchorMin = new Vector2(0f, 0.19f);
            inputRect.anchorMax = new Vector2(1f, 0.35f);
            inputRect.offsetMin = Vector2.zero;
            inputRect.offsetMax = Vector2.zero;
            Image inputBg = inputGo.AddComponent<Image>();
            inputBg.color = new Color(0.05f, 0.05f, 0.05f, 1f);

            GameObject inputTextGo = new GameObject("Text", typeof(RectTransform));
            inputTextGo.transform.SetParent(inputGo.transform, false);
            StretchFull(inputTextGo.GetComponent<RectTransform>());
            Text inputText = inputTextGo.AddComponent<Text>();
            inputText.font = GetFont();
            inputText.fontSize = 16;
            inputText.color = Color.white;
            inputText.alignment = TextAnchor.MiddleCenter;
            ui.nameInput = inputGo.AddComponent<InputField>();
            ui.nameInput.textComponent = inputText;
            ui.nameInput.characterLimit = NameCharLimit;
            // onEndEdit fires when editing ends, on submit or on focus loss, and commits the text
            // either way.
            ui.nameInput.onEndEdit.AddListener((string val) => EndRename(index, val));
            // Hidden until StartRename shows it over the name label.
            inputGo.SetActive(false);

            ui.saveButton = CreateSmallButton(root.transform, "SaveBtn", Loc.T("Сейв", "Save"), new Color(0.2f, 0.55f, 0.85f), new Vector2(0f, 0f), new Vector2(0.5f, 0.19f));
            ui.saveButton.onClick.AddListener(() => OnSaveClicked(index));
            ui.saveText = ui.saveButton.GetComponentInChildren<Text>();

            // RefreshSlot hides this button for slots that hold no data.
            ui.loadButton = CreateSmallButton(root.transform, "LoadBtn", Loc.T("Луд", "Load"), new Color(0.2f, 0.7f, 0.35f), new Vector2(0.5f, 0f), new Vector2(1f, 0.19f));
            ui.loadButton.onClick.AddListener(() => OnLoadClicked(index));
            ui.loadText = ui.loadButton.GetComponentInChildren<Text>();

            return ui;
        }

        /// <summary>
        /// Insets the button 2 units inside its anchor box. The highlight is the base colour times
        /// 1.15 and the pressed state is times 0.8.
        /// </summary>
        private Button CreateSmallButton(Transform parent, string name, string text, Color color, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = new Vector2(2f, 2f);
            rect.offsetMax = new Vector2(-2f, -2f);

            Image image = go.AddComponent<Image>();
            image.sprite = GetUiSprite();
            image.type = Image.Type.Sliced;
            image.color = color;
            Button button = go.AddComponent<Button>();
            ColorBlock cb = button.colors;
            cb.highlightedColor = color * 1.15f;
            cb.pressedColor = color * 0.8f;
            button.colors = cb;

            GameObject labelGo = new GameObject("Text", typeof(RectTransform));
            labelGo.transform.SetParent(go.transform, false);
            StretchFull(labelGo.GetComponent<RectTransform>());
            Text label = labelGo.AddComponent<Text>();
            label.font = GetFont();
            label.fontSize = 14;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            label.text = text;

            return button;
        }

        /// <summary>
        /// The Image has no sprite, so it draws a solid rectangle in the given colour.
        /// </summary>
        private GameObject CreatePanel(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.color = color;
            return go;
        }

        /// <summary>
        /// Like CreateSmallButton, but it keeps the default colour block, uses an 18-point label
        /// and leaves placement to the caller.
        /// </summary>
        private GameObject CreateButton(Transform parent, string name, string text, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.sprite = GetUiSprite();
            image.type = Image.Type.Sliced;
            image.color = color;
            go.AddComponent<Button>();

            GameObject labelGo = new GameObject("Text", typeof(RectTransform));
            labelGo.transform.SetParent(go.transform, false);
            StretchFull(labelGo.GetComponent<RectTransform>());
            Text label = labelGo.AddComponent<Text>();
            label.font = GetFont();
            label.fontSize = 18;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            label.text = text;

            return go;
        }

        private GameObject CreateText(Transform parent, string name, string text, int fontSize, TextAnchor anchor)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Text label = go.AddComponent<Text>();
            label.font = GetFont();
            label.fontSize = fontSize;
            label.alignment = anchor;
            label.color = Color.white;
            label.text = text;
            return go;
        }

        /// <summary>
        /// Makes the rectangle fill its parent exactly, with zero margins.
        /// </summary>
        private void StretchFull(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private void RefreshAllSlots()
        {
            for (int i = 0; i < _slotUis.Length; i++)
            {
                RefreshSlot(i);
            }
        }

        /// <summary>
        /// Name, button visibility and placeholder follow the slot's stored state. A slot without
        /// data hides Load and shows the grey placeholder. The photo is hidden first and shown
        /// again only after a successful decode, so bad Base64 throws FormatException, which is
        /// logged, and the picture stays hidden.
        /// </summary>
        private void RefreshSlot(int index)
        {
            // Indexes the save data with the widget index, so both arrays must line up.
            PresetSlot slot = _data.slots[index];
            SlotUI ui = _slotUis[index];
            if (ui == null)
            {
                return;
            }
            // An empty stored name falls back to the numbered label, so slot 3 with no name shows
            // "Preset 4".
            ui.nameText.text = string.IsNullOrEmpty(slot.name) ? Loc.T("Пресет ", "Preset ") + (index + 1) : slot.name;
            ui.loadButton.gameObject.SetActive(slot.hasData);
            ui.emptyBg.gameObject.SetActive(!slot.hasData);
            ui.photo.gameObject.SetActive(false);

            if (slot.hasData && !string.IsNullOrEmpty(slot.photoBase64))
            {
                try
                {
                    byte[] bytes = Convert.FromBase64String(slot.photoBase64);
                    if (ui.photoTexture == null)
                    {
                        // The 2x2 size is only a starting point, because LoadImage replaces it
                        // with the decoded image's size.
                        ui.photoTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    }
                    ImageConversion.LoadImage(ui.photoTexture, bytes);
                    ui.photo.texture = ui.photoTexture;
                    ui.photo.gameObject.SetActive(true);
                }
                catch (Exception ex)
                {
                    Debug.LogError("[PeakPresets] Failed to decode preset photo: " + ex);
                }
            }
        }

        /// <summary>
        /// Shows the input field over the label, seeds it with the stored name (blank for unnamed
        /// slots rather than the fallback label) and focuses it so typing starts at once.
        /// </summary>
        private void StartRename(int index)
        {
            SlotUI ui = _slotUis[index];
            PresetSlot slot = _data.slots[index];
            Transform inputTransform = ui.nameInput.transform.parent.Find("NameInput");
            if (inputTransform != null)
            {
                inputTransform.gameObject.SetActive(true);
            }
            ui.nameInput.gameObject.SetActive(true);
            ui.nameInput.text = slot.name;
            ui.nameInput.Select();
            ui.nameInput.ActivateInputField();
        }

        /// <summary>
        /// Whitespace-only input is stored as empty so the numbered fallback returns. Anything else
        /// is trimmed, so "  Red  " becomes "Red". The field is then hidden, the whole file saved
        /// and the cell redrawn.
        /// </summary>
        private void EndRename(int index, string newName)
        {
            SlotUI ui = _slotUis[index];
            _data.slots[index].name = string.IsNullOrWhiteSpace(newName) ? "" : newName.Trim();
            ui.nameInput.gameObject.SetActive(false);
            PresetStorage.Save(_data);
            RefreshSlot(index);
        }

        /// <summary>
        /// Empty slots are ignored. The setters run in a fixed order, and if one throws, the ones
        /// before it stay applied while the status shows the failure.
        /// </summary>
        private void OnLoadClicked(int index)
        {
            PresetSlot slot = _data.slots[index];
            if (!slot.hasData)
            {
                return;
            }

            try
            {
                CharacterCustomization.SetCharacterSkinColor(slot.skin);
                CharacterCustomization.SetCharacterEyes(slot.eyes);
                CharacterCustomization.SetCharacterMouth(slot.mouth);
                CharacterCustomization.SetCharacterAccessory(slot.accessory);
                CharacterCustomization.SetCharacterOutfit(slot.outfit);
                CharacterCustomization.SetCharacterHat(slot.hat);
                CharacterCustomization.SetCharacterSash(slot.sash);
                SetStatus(Loc.T("Завантажено!", "Loaded!"), false);
            }
            catch (Exception ex)
            {
                Debug.LogError("[PeakPresets] Failed to apply preset: " + ex);
                SetStatus(Loc.T("Помилка завантаження (див. лог)", "Load failed (see log)"), true);
            }
        }

        /// <summary>
        /// Follows the service, then the local Photon player, then that player's data. Each missing
        /// link is logged and yields null, and any exception also yields null, which the save
        /// routine treats as failure.
        /// </summary>
        private CharacterCustomizationData GetCurrentCustomizationData()
        {
            try
            {
                PersistentPlayerDataService pdService = GameHandler.GetService<PersistentPlayerDataService>();
                if (pdService == null)
                {
                    Debug.LogError("[PeakPresets] PersistentPlayerDataService не найден (GameHandler.GetService вернул null).");
                    return null;
                }
                Photon.Realtime.Player localPlayer = Photon.Pun.PhotonNetwork.LocalPlayer;
                if (localPlayer == null)
                {
                    Debug.LogError("[PeakPresets] PhotonNetwork.LocalPlayer == null.");
                    return null;
                }
                PersistentPlayerData pd = pdService.GetPlayerData(localPlayer);
                if (pd == null)
                {
                    Debug.LogError("[PeakPresets] GetPlayerData вернул null.");
                    return null;
                }
                return pd.customizationData;
            }
            catch (Exception ex)
            {
                Debug.LogError("[PeakPresets] Failed to read current customization: " + ex);
                return null;
            }
        }

        /// <summary>
        /// A coroutine is used because taking the photo must wait for the end of a frame.
        /// </summary>
        private void OnSaveClicked(int index)
        {
            StartCoroutine(SaveSlotRoutine(index));
        }

        /// <summary>
        /// With no current data, the slot is left untouched. Otherwise the look is copied into the
        /// slot before the capture, and the file is saved only afterwards, so a successful photo is
        /// included in the same write.
        /// </summary>
        private System.Collections.IEnumerator SaveSlotRoutine(int index)
        {
            CharacterCustomizationData data = GetCurrentCustomizationData();
            if (data == null)
            {
                SetStatus(Loc.T("Помилка збереження (див. лог)", "Save failed (see log)"), true);
                yield break;
            }

            PresetSlot slot = _data.slots[index];
            slot.hasData = true;
            slot.skin = data.currentSkin;
            slot.accessory = data.currentAccessory;
            slot.eyes = data.currentEyes;
            slot.mouth = data.currentMouth;
            slot.outfit = data.currentOutfit;
            slot.hat = data.currentHat;
            slot.sash = data.currentSash;

            // If no photo is taken, photoBase64 keeps whatever the slot held before.
            yield return CapturePreviewRoutine(index);
            PresetStorage.Save(_data);
            RefreshSlot(index);
            SetStatus(Loc.T("Збережено!", "Saved!"), false);
        }

        /// <summary>
        /// Without the passport manager, dummy or camera, it only warns and returns. Otherwise it
        /// records and turns on the passport UI and dummy, refreshes the dummy, waits for frame
        /// end, renders the camera into a temporary 512x512 target, reads it back and stores the
        /// PNG as Base64.
        /// </summary>
        private System.Collections.IEnumerator CapturePreviewRoutine(int index)
        {
            PassportManager pm = PassportManager.instance;
            if (pm == null || pm.dummy == null || pm.dummyCamera == null)
            {
                Debug.LogWarning("[PeakPresets] PassportManager.instance/dummy/dummyCamera недоступны — фото не сделано (данные всё равно сохранены). Открой паспорт хотя бы раз за игру, чтобы фото работало.");
                yield break;
            }

            // Prior states are recorded so that restoring only turns off what this routine turned
            // on.
            bool uiWereActive = pm.uiObject != null && pm.uiObject.activeSelf;
            bool dummyWasActive = pm.dummy.gameObject.activeSelf;
            try
            {
                if (pm.uiObject != null && !uiWereActive)
                {
                    pm.uiObject.SetActive(true);
                }
                if (!dummyWasActive)
                {
                    pm.dummy.gameObject.SetActive(true);
                }
                pm.dummy.UpdateDummy();
            }
            catch (Exception ex)
            {
                Debug.LogError("[PeakPresets] Failed to prep preview dummy: " + ex);
                RestoreDummyState(pm, uiWereActive, dummyWasActive);
                yield break;
            }

            // C# does not allow yield return inside a try that has a catch, so preparation and
            // capture sit in separate try blocks around this wait.
            yield return new WaitForEndOfFrame();

            Texture2D tex = null;
            RenderTexture previewRt = null;
            // Saved so the finally block can put back the camera's own target and the global
            // active render texture.
            RenderTexture previousTargetTexture = pm.dummyCamera.targetTexture;
            RenderTexture previousActive = RenderTexture.active;
            try
            {
                previewRt = new RenderTexture(512, 512, 24);
                pm.dummyCamera.targetTexture = previewRt;
                // Render draws one frame immediately into previewRt, with a 24-bit depth buffer.
                pm.dummyCamera.Render();

                // ReadPixels copies from RenderTexture.active, so the preview must be active
                // before the read.
                RenderTexture.active = previewRt;
                tex = new Texture2D(512, 512, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, 512, 512), 0, 0);
                tex.Apply();

                byte[] png = ImageConversion.EncodeToPNG(tex);
                // The PNG bytes are copied into the string, so the texture and render target can
                // be destroyed in the finally block.
                _data.slots[index].photoBase64 = Convert.ToBase64String(png);
            }
            catch (Exception ex)
            {
                Debug.LogError("[PeakPresets] Failed to capture preview: " + ex);
            }
            finally
            {
                pm.dummyCamera.targetTexture = previousTargetTexture;
                RenderTexture.active = previousActive;
                if (previewRt != null)
                {
                    Destroy(previewRt);
                }
                if (tex != null)
                {
                    Destroy(tex);
                }
                RestoreDummyState(pm, uiWereActive, dummyWasActive);
            }
        }

        /// <summary>
        /// Deactivates the dummy first and then the UI, each only if it was inactive before the
        /// capture. Errors are logged rather than thrown, because this also runs inside a catch and
        /// a finally block.
        /// </summary>
        private void RestoreDummyState(PassportManager pm, bool uiWereActive, bool dummyWasActive)
        {
            try
            {
                if (!dummyWasActive)
                {
                    pm.dummy.gameObject.SetActive(false);
                }
                if (pm.uiObject != null && !uiWereActive)
                {
                    pm.uiObject.SetActive(false);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[PeakPresets] Failed to restore dummy state: " + ex);
            }
        }
    }
}
