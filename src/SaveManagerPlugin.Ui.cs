/*
 * Draws the save manager with Unity's immediate-mode GUI and hooks it into the game's pause menu.
 * A Harmony postfix on the pause page's enter adds a Save Manager button and page; entering that
 * page turns on showUi, and OnGUI hides the window again once that page is no longer active. A
 * Harmony prefix on the quit click can hold the quit back and show a save-before-quit prompt, and
 * later replays the original click with allowVanillaQuitClick set so the prefix lets it through.
 * Deleting goes through a pending confirmation that replaces the window's content until the user
 * confirms or cancels.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

namespace PEAKSaveManager
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shown by DrawStatus until statusMessageUntil passes.
        /// </summary>
        private string statusMessage = "";
        private Color statusColor = Color.white;
        private string confirmationMessage;
        private string saveNameInput = "";
        private Vector2 saveListScroll;
        /// <summary>
        /// A width of 0 means the window has not been placed yet; the rect is kept between frames
        /// so a dragged window stays where it was dropped.
        /// </summary>
        private Rect windowRect;

        /// <summary>
        /// Both showing and hiding drop any pending confirmation; showing also rescans the save
        /// folder so the list is current.
        /// </summary>
        internal void ShowWindow(bool visible) { showUi = visible; EndConfirmation(); if (visible) RefreshSaveFileList(); }

        private void EndConfirmation() { hasConfirmationPending = false; confirmationAction = null; }

        /// <summary>
        /// Uses realtime so the deadline still runs out while the game is paused; for example, a
        /// call at 100 s with 4 seconds shows the message until 104 s.
        /// </summary>
        private void SetStatus(string text, Color color, float seconds)
        {
            statusMessage = text; statusColor = color;
            statusMessageUntil = Time.realtimeSinceStartup + seconds;
            Logger.LogInfo("Status: " + text);
        }

        private void OnGUI()
        {
            // Hides the window once the save manager's pause page is gone or inactive, for example
            // when the pause menu was closed some other way.
            if (showUi && (pauseMenuPage == null || !pauseMenuPage.gameObject.activeInHierarchy)) ShowWindow(false);
            // The quit prompt is dropped when the pause page that raised it is no longer active.
            if (quitPendingSaveDecision && (quitPendingPage == null || !quitPendingPage.gameObject.activeInHierarchy)) quitPendingSaveDecision = false;
            if (!showUi && !quitPendingSaveDecision) return;
            BuildStyles();
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), overlayTexture);
            // The quit prompt takes the place of the main window under the same id and is centred
            // at a fixed 420 by 180, for example at (750, 450) on a 1920 by 1080 screen.
            if (quitPendingSaveDecision)
                GUI.Window(UiWindowId, new Rect((Screen.width - 420f) / 2f, (Screen.height - 180f) / 2f, 420f, 180f), DrawQuitPrompt, "Quit", windowStyle);
            else
            {
                // Centred on first display, for example at (640, 180) on a 1920 by 1080 screen.
                if (windowRect.width == 0f) windowRect = new Rect((Screen.width - 640f) / 2f, (Screen.height - 720f) / 2f, 640f, 720f);
                // The returned rect is stored so dragging moves the window.
                windowRect = GUI.Window(UiWindowId, windowRect, DrawWindow, "Save Manager", windowStyle);
            }
        }

        private void DrawWindow(int id)
        {
            GUILayout.Label("PEAK Save Manager", titleStyle);
            DrawStatus();
            // While a confirmation is pending it replaces the whole form, and the early return
            // skips the rest of the layout.
            if (hasConfirmationPending)
            {
                GUILayout.BeginVertical(cardWarningStyle);
                GUILayout.Label(confirmationMessage, normalLabelStyle);
                GUILayout.BeginHorizontal();
                // The action is copied before EndConfirmation clears it, then invoked.
                if (GUILayout.Button("Confirm", dangerButtonStyle)) { var action = confirmationAction; EndConfirmation(); action?.Invoke(); }
                if (GUILayout.Button("Cancel", softButtonStyle)) { EndConfirmation(); SetStatus("Cancelled.", Color.white, 2f); }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                return;
            }
            GUILayout.BeginVertical(sectionStyle);
            GUILayout.Label("Save name", subtitleStyle);
            GUILayout.BeginHorizontal();
            // TextField needs a non-null string, so null is replaced by empty.
            saveNameInput = GUILayout.TextField(saveNameInput ?? "", textFieldStyle, GUILayout.ExpandWidth(true));
            // Saving is disabled while a load runs; GUI.enabled is set back right after so later
            // controls are not greyed out.
            GUI.enabled = !isLoading;
            if (GUILayout.Button("Save", softButtonStyle, GUILayout.Width(120f))) TrySaveGame(saveNameInput);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Label("Saves (" + saveFiles.Count + ")", subtitleStyle);
            saveListScroll = GUILayout.BeginScrollView(saveListScroll);
            if (saveFiles.Count == 0) GUILayout.Label("No saves yet.", normalLabelStyle);
            // Iterates over a copy so changes to saveFiles during the loop cannot break the
            // enumeration.
            foreach (var entry in saveFiles.ToArray())
            {
                // Unreadable saves get the warning card, show their error and offer only Delete.
                GUILayout.BeginVertical(entry.error == null ? cardStyle : cardWarningStyle);
                GUILayout.Label(entry.name, normalLabelStyle);
                GUILayout.Label(entry.modified.ToString("yyyy-MM-dd HH:mm:ss"), normalLabelStyle);
                if (entry.error != null) GUILayout.Label("Incompatible: " + entry.error, errorLabelStyle);
                GUILayout.BeginHorizontal();
                if (entry.error == null)
                {
                    GUI.enabled = !isLoading;
                    if (GUILayout.Button("Load", softButtonStyle)) LoadFromWindow(entry.fullPath);
                    GUI.enabled = true;
                }
                if (GUILayout.Button("Delete", dangerButtonStyle)) AskDelete(entry);
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button("Close", softButtonStyle)) CloseWindow();
            // Only the top 24 pixels act as the drag handle; the wide rect covers the full width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        private void DrawStatus()
        {
            // Once the deadline has passed nothing is drawn.
            if (Time.realtimeSinceStartup >= statusMessageUntil) return;
            var color = GUI.color;
            GUI.color = statusColor;
            GUILayout.Label(statusMessage, normalLabelStyle);
            GUI.color = color;
        }

        /// <summary>
        /// Nothing is deleted until Confirm; the closure keeps the entry, reports success or
        /// failure, and rescans the folder either way.
        /// </summary>
        private void AskDelete(SaveFileEntry entry)
        {
            confirmationMessage = "Delete '" + entry.name + "'?";
            confirmationAction = () =>
            {
                try { File.Delete(entry.fullPath); SetStatus("Deleted '" + entry.name + "'.", Color.green, 3f); }
                catch (Exception ex) { SetStatus("Could not delete '" + entry.name + "': " + ex.Message, Color.red, 5f); }
                RefreshSaveFileList();
            };
            hasConfirmationPending = true;
        }

        private void LoadFromWindow(string fullPath)
        {
            // CloseWindow first moves the page handler back to the main pause page, which is then
            // asked to close before the load coroutine starts.
            CloseWindow();
            (pauseMenuMainPage as PauseMenuMainPage)?.Close();
            StartCoroutine(LoadSaveRoutine(fullPath));
        }

        private void CloseWindow()
        {
            // Switches pages only when the save manager's page is current, so another active page
            // is not replaced.
            if (pauseMenuPageHandler != null && pauseMenuPageHandler.currentPage == pauseMenuPage) pauseMenuPageHandler.TransitionToPage(pauseMenuMainPage);
            ShowWindow(false);
        }

        private void DrawQuitPrompt(int id)
        {
            GUILayout.Label("Save before quitting?", titleStyle);
            DrawStatus();
            GUILayout.BeginHorizontal();
            GUI.enabled = !isLoading;
            // The && means quitting happens only when the save succeeded; a failed save leaves the
            // prompt open with its error status.
            if (GUILayout.Button("Save and quit", softButtonStyle) && TrySaveGame("Quit save")) ProceedQuit();
            GUI.enabled = true;
            if (GUILayout.Button("Quit without saving", dangerButtonStyle)) ProceedQuit();
            if (GUILayout.Button("Cancel", softButtonStyle)) { quitPendingSaveDecision = false; quitPendingPage = null; }
            GUILayout.EndHorizontal();
        }

        private void ProceedQuit()
        {
            // The page is copied before the state is cleared, so the prompt closes even when there
            // is no page to quit through.
            var page = quitPendingPage;
            quitPendingSaveDecision = false; quitPendingPage = null;
            if (page == null) return;
            // With this flag set, the quit prefix lets the replayed click run the game's own quit;
            // finally clears it even if a listener throws.
            allowVanillaQuitClick = true;
            try { page.quitButton.onClick.Invoke(); }
            finally { allowVanillaQuitClick = false; }
        }

        private void AttachToPauseMenu(PauseMenuMainPage page)
        {
            // Runs once for each pause page instance; entering the same page again does nothing.
            if (page == pauseMenuMainPage && pauseMenuPage != null) return;
            var handler = page.GetComponentInParent<UIPageHandler>();
            // The first Button under the page, inactive ones included, serves as the template for
            // the new menu button.
            var template = page.GetComponentInChildren<Button>(true);
            if (handler == null || template == null) return;
            pauseMenuMainPage = page; pauseMenuPageHandler = handler; pauseMenuButtonTemplate = template;
            var pageObject = new GameObject("SaveManagerPausePage");
            pageObject.transform.SetParent(handler.transform, false);
            // Created inactive; it becomes visible only when the page handler transitions to it.
            pageObject.SetActive(false);
            pauseMenuPage = pageObject.AddComponent<SaveManagerPausePage>();
            pauseMenuPage.plugin = this;
            var button = Instantiate(template, template.transform.parent);
            button.name = PauseMenuButtonObjectName;
            // A fresh event drops the listeners copied from the template, so the clone only opens
            // the save manager's page.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => pauseMenuPageHandler.TransitionToPage(pauseMenuPage));
            var caption = button.GetComponentInChildren<Text>(true);
            // When the clone has no Text child, it keeps the template's caption.
            if (caption != null) caption.text = "Save Manager";
        }

        private void BuildStyles()
        {
            // Styles are built once and reused; GUI.skin is only usable inside OnGUI, so this is
            // called from there.
            if (stylesBuilt) return;
            overlayTexture = MakeTexture(new Color(0f, 0f, 0f, 0.45f));
            windowTexture = MakeTexture(new Color(0.09f, 0.1f, 0.12f, 0.97f));
            sectionTexture = MakeTexture(new Color(0.14f, 0.15f, 0.18f, 1f));
            cardTexture = MakeTexture(new Color(0.18f, 0.2f, 0.24f, 1f));
            warningCardTexture = MakeTexture(new Color(0.35f, 0.22f, 0.08f, 1f));
            buttonTexture = MakeTexture(new Color(0.25f, 0.32f, 0.42f, 1f));
            buttonHoverTexture = MakeTexture(new Color(0.32f, 0.41f, 0.54f, 1f));
            dangerButtonTexture = MakeTexture(new Color(0.55f, 0.16f, 0.16f, 1f));
            textFieldTexture = MakeTexture(new Color(0.06f, 0.07f, 0.08f, 1f));
            windowStyle = new GUIStyle(GUI.skin.window) { padding = new RectOffset(14, 14, 28, 14), normal = { background = windowTexture, textColor = Color.white } };
            sectionStyle = new GUIStyle(GUI.skin.box) { padding = new RectOffset(10, 10, 8, 8), margin = new RectOffset(0, 0, 6, 6), normal = { background = sectionTexture } };
            cardStyle = new GUIStyle(sectionStyle) { normal = { background = cardTexture } };
            cardWarningStyle = new GUIStyle(sectionStyle) { normal = { background = warningCardTexture } };
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            subtitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.8f, 0.85f, 0.9f) } };
            normalLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, normal = { textColor = Color.white } };
            errorLabelStyle = new GUIStyle(normalLabelStyle) { normal = { textColor = new Color(1f, 0.75f, 0.3f) } };
            softButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 13, normal = { background = buttonTexture, textColor = Color.white }, hover = { background = buttonHoverTexture, textColor = Color.white }, active = { background = buttonHoverTexture, textColor = Color.white } };
            dangerButtonStyle = new GUIStyle(softButtonStyle) { normal = { background = dangerButtonTexture, textColor = Color.white } };
            textFieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 14, normal = { background = textFieldTexture, textColor = Color.white } };
            stylesBuilt = true;
        }

        /// <summary>
        /// A 1 by 1 texture works as a solid-colour background for the styles.
        /// </summary>
        private static Texture2D MakeTexture(Color color)
        {
            var texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        private void DestroyUiResources()
        {
            // Destroys every texture, clears stylesBuilt so BuildStyles would rebuild them, and
            // removes the injected page and any cloned button found by its object name.
            foreach (var texture in new[] { overlayTexture, windowTexture, sectionTexture, cardTexture, warningCardTexture, buttonTexture, buttonHoverTexture, dangerButtonTexture, textFieldTexture })
                if (texture != null) Destroy(texture);
            stylesBuilt = false;
            if (pauseMenuPage != null) Destroy(pauseMenuPage.gameObject);
            if (pauseMenuMainPage != null)
                foreach (var button in pauseMenuMainPage.GetComponentsInChildren<Button>(true))
                    if (button.name == PauseMenuButtonObjectName) Destroy(button.gameObject);
        }

        [HarmonyPatch(typeof(PauseMenuMainPage), "OnPageEnter")]
        private static class PauseMenuEnterPatch
        {
            /// <summary>
            /// Runs after every pause page enter; AttachToPauseMenu itself skips pages it has
            /// already set up.
            /// </summary>
            private static void Postfix(PauseMenuMainPage __instance) { if (Instance != null) Instance.AttachToPauseMenu(__instance); }
        }

        [HarmonyPatch(typeof(PauseMenuMainPage), "OnQuitClicked")]
        private static class PauseMenuQuitPatch
        {
            /// <summary>
            /// Returning false skips the game's quit handler and shows the prompt instead; it
            /// returns true when there is no plugin instance, when the click is a replay from
            /// ProceedQuit, or when CanAutoSaveNow says there is nothing worth saving.
            /// </summary>
            private static bool Prefix(PauseMenuMainPage __instance)
            {
                if (Instance == null || Instance.allowVanillaQuitClick || !Instance.CanAutoSaveNow()) return true;
                Instance.quitPendingSaveDecision = true;
                Instance.quitPendingPage = __instance;
                return false;
            }
        }
    }
}
