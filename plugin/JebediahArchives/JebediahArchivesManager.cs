/*
 * Draws a space-center button that opens a draggable window for viewing unlocked archive images.
 * The window's menu shows unlock counts read from ArchiveSaveData.Instance. Choosing a category
 * copies and sorts that category's unlocked numbers into a page list and loads the PNG for the
 * first page. The viewer then pages through that list, loading one texture at a time from the
 * Files folder and destroying the previous one. It offers zoom buttons, mouse-wheel zoom, and a
 * fit zoom that is applied on every load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace JebediahArchives
{
    /// <summary>
    /// With once set to false, a fresh manager is created each time the space center scene loads,
    /// so the button appears only there.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class JebediahArchivesManager : MonoBehaviour
    {
        private bool showWindow = false;
        private Rect mainButtonRect = new Rect(15, 60, 180, 50);
        /// <summary>
        /// Starts centered on screen, with the 800 by 900 window offset by half its size;
        /// GUILayout.Window returns the dragged position, which is stored back here.
        /// </summary>
        private Rect windowRect = new Rect(Screen.width / 2 - 400, Screen.height / 2 - 450, 800, 900);

        private enum MenuState { MainMenu, JebFiles, SearchHistory }
        private MenuState currentState = MenuState.MainMenu;
        // Index pointer inside the dynamic course-list
        private int currentPageIndex = 0;
        /// <summary>
        /// Sorted snapshot of the selected category, rebuilt only when a category is opened from
        /// the menu.
        /// </summary>
        private List<int> currentUnlockedList = new List<int>();
        /// <summary>
        /// The single loaded image; it is destroyed on page change, on returning to the menu and
        /// when the manager is destroyed.
        /// </summary>
        private Texture2D currentTexture;

        private Vector2 scrollPosition = Vector2.zero;
        private string imageDirectory;
        /// <summary>
        /// Drawing scale. The buttons and wheel keep it between 0.1 and 5, while fit zoom caps it
        /// at 1.
        /// </summary>
        private float currentZoom = 1f;

        private void Start()
        {
            imageDirectory = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/NorvoRo/Plugins/JebediahFiles/Files/");
        }

        private void OnDestroy()
        {
            if (currentTexture != null)
            {
                Destroy(currentTexture);
            }
        }

        private void OnGUI()
        {
            GUI.skin = HighLogic.Skin;

            Color oldBgColor = GUI.backgroundColor;
            // The tint applies only to the main button; the previous color is restored right after
            // it is drawn.
            GUI.backgroundColor = new Color(0.8f, 0.3f, 0.2f);
            GUIStyle mainButtonStyle = new GUIStyle(GUI.skin.button)
            {
                fontStyle = FontStyle.Bold,
                fontSize = 15,
                alignment = TextAnchor.MiddleCenter
            };
            mainButtonStyle.normal.textColor = Color.yellow;

            if (GUI.Button(mainButtonRect, "KERBIN ARCHIVES", mainButtonStyle))
            {
                showWindow = !showWindow;
            }
            GUI.backgroundColor = oldBgColor;

            if (showWindow)
            {
                // The instance ID serves as the window ID, and the returned rect keeps any drag
                // movement.
                windowRect = GUILayout.Window(GetInstanceID(), windowRect, DrawWindow, "Kerbin Archives - Database Viewer");
            }
        }

        private void DrawWindow(int windowID)
        {
            GUILayout.BeginVertical();
            if (currentState == MenuState.MainMenu)
            {
                DrawMainMenu();
            }
            else
            {
                DrawImageViewer();
            }
            GUILayout.EndVertical();
            // Called last so the controls drawn above get their clicks, while the rest of the
            // window acts as a drag handle.
            GUI.DragWindow();
        }

        private void DrawMainMenu()
        {
            GUILayout.Space(40);
            GUIStyle titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 24,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            GUILayout.Label("Select Database Access Level", titleStyle);
            GUILayout.Space(40);

            // Counts fall back to 0 without save data; the totals of 25 and 10 match the pool
            // sizes used by the snatch roll.
            int jebCount = ArchiveSaveData.Instance != null ? ArchiveSaveData.Instance.UnlockedJebFiles.Count : 0;
            int histCount = ArchiveSaveData.Instance != null ? ArchiveSaveData.Instance.UnlockedSearchHistory.Count : 0;

            if (GUILayout.Button(string.Format("Jebediah Files ({0} / 25 Unlocked)", jebCount), GUILayout.Height(60)))
            {
                currentState = MenuState.JebFiles;
                // currentState is set first because BuildUnlockedList chooses the set and the file
                // name prefix from it.
                BuildUnlockedList();
            }

            GUILayout.Space(20);

            if (GUILayout.Button(string.Format("Jeb's Search History ({0} / 10 Unlocked)", histCount), GUILayout.Height(60)))
            {
                currentState = MenuState.SearchHistory;
                BuildUnlockedList();
            }

            GUILayout.Space(40);
            if (GUILayout.Button("Close Terminal", GUILayout.Height(40)))
            {
                showWindow = false;
            }
        }

        /// <summary>
        /// Resets paging to the first entry and loads its image. Without save data the list stays
        /// empty, and the viewer then shows the no-files message.
        /// </summary>
        private void BuildUnlockedList()
        {
            currentUnlockedList.Clear();
            currentPageIndex = 0;

            if (ArchiveSaveData.Instance != null)
            {
                if (currentState == MenuState.JebFiles)
                {
                    // Sorted ascending so pages run in number order, e.g. unlocked {12, 3, 7}
                    // pages as 3, 7, 12.
                    currentUnlockedList = ArchiveSaveData.Instance.UnlockedJebFiles.OrderBy(x => x).ToList();
                }
                else if (currentState == MenuState.SearchHistory)
                {
                    currentUnlockedList = ArchiveSaveData.Instance.UnlockedSearchHistory.OrderBy(x => x).ToList();
                }
            }

            LoadImageForCurrentPage();
        }

        private void DrawImageViewer()
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("< Back to Menu", GUILayout.Width(160)))
            {
                currentState = MenuState.MainMenu;
                if (currentTexture != null) Destroy(currentTexture);
            }

            GUILayout.FlexibleSpace();
            if (GUILayout.Button("-", GUILayout.Width(40)))
            {
                // The buttons scale by 20% per click: from 100%, + gives 120% and - gives 80%.
                currentZoom = Mathf.Clamp(currentZoom * 0.8f, 0.1f, 5f);
            }
            if (GUILayout.Button("Fit", GUILayout.Width(50)))
            {
                CalculateFitZoom();
            }
            if (GUILayout.Button("+", GUILayout.Width(40)))
            {
                currentZoom = Mathf.Clamp(currentZoom * 1.2f, 0.1f, 5f);
            }
            GUILayout.Label(string.Format("Zoom: {0}%", Mathf.RoundToInt(currentZoom * 100)), new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight }, GUILayout.Width(80));
            GUILayout.EndHorizontal();

            GUILayout.Space(10);

            Event e = Event.current;
            if (e.type == EventType.ScrollWheel)
            {
                // Adds the window origin to the window-relative mouse position, so the point can
                // be tested against the window rect in screen space.
                Vector2 globalMousePos = new Vector2(e.mousePosition.x + windowRect.x, e.mousePosition.y + windowRect.y);
                if (windowRect.Contains(globalMousePos))
                {
                    if (e.delta.y > 0f)
                    {
                        currentZoom = Mathf.Clamp(currentZoom * 0.9f, 0.1f, 5f);
                    }
                    else if (e.delta.y < 0f)
                    {
                        currentZoom = Mathf.Clamp(currentZoom * 1.1f, 0.1f, 5f);
                    }
                    // Consuming the wheel event stops the scroll view below from also handling it.
                    e.Use();
                }
            }

            // MĒS VĒL NEESAM ATKLĀJUŠI NEVIENU FAILU
            if (currentUnlockedList.Count == 0)
            {
                GUILayout.BeginVertical(GUILayout.ExpandHeight(true));
                GUILayout.FlexibleSpace();
                GUILayout.Label("NO FILES UNLOCKED YET!\n\nUse the 'Jebediah File Snatcher' Radar in orbit\nto intercept and unlock these files.", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 20, fontStyle = FontStyle.Bold });
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();
            }
            else if (currentTexture != null)
            {
                scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                float scaledWidth = currentTexture.width * currentZoom;
                float scaledHeight = currentTexture.height * currentZoom;
                // The layout rect is requested at the zoomed size, so the scroll view shows
                // scrollbars once the image outgrows the window.
                Rect imageRect = GUILayoutUtility.GetRect(scaledWidth, scaledHeight);
                GUI.DrawTexture(imageRect, currentTexture, ScaleMode.StretchToFill);
                GUILayout.EndScrollView();
            }

            GUILayout.Space(10);

            // Navigācijas josla
            if (currentUnlockedList.Count > 0)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("< Previous", GUILayout.Width(150), GUILayout.Height(30)))
                {
                    if (currentPageIndex > 0)
                    {
                        currentPageIndex--;
                        LoadImageForCurrentPage();
                    }
                }
                GUILayout.FlexibleSpace();

                // The index stays in range because it resets to 0 on each rebuild and the buttons
                // only move it between 0 and Count-1.
                int displayedFileNumber = currentUnlockedList[currentPageIndex];
                GUILayout.Label(string.Format("Unlocked File #{0} ({1} of {2})", displayedFileNumber, currentPageIndex + 1, currentUnlockedList.Count), new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 16 });

                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Next >", GUILayout.Width(150), GUILayout.Height(30)))
                {
                    if (currentPageIndex < currentUnlockedList.Count - 1)
                    {
                        currentPageIndex++;
                        LoadImageForCurrentPage();
                    }
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Fits the image into about 750 by 700 pixels without enlarging it. A 1500×1000 image
        /// gives min(0.5, 0.7) = 0.5, while a 400×300 image gives 1.875, which is capped to 1.
        /// </summary>
        private void CalculateFitZoom()
        {
            if (currentTexture == null) return;
            float availableWidth = 750f;
            float availableHeight = 700f;
            float widthRatio = availableWidth / currentTexture.width;
            float heightRatio = availableHeight / currentTexture.height;
            currentZoom = Mathf.Min(widthRatio, heightRatio);
            if (currentZoom > 1f) currentZoom = 1f;
            // Scroll resets to the top-left so each image starts at its corner.
            scrollPosition = Vector2.zero;
        }

        private void LoadImageForCurrentPage()
        {
            // The previous page's texture is freed before the next one loads, so only one texture
            // is held at a time.
            if (currentTexture != null) Destroy(currentTexture);

            if (currentUnlockedList.Count == 0) return;

            int fileId = currentUnlockedList[currentPageIndex];
            // Jeb file 7 loads "7.png", while history entry 3 loads "history3.png".
            string fileName = currentState == MenuState.JebFiles ? string.Format("{0}.png", fileId) : string.Format("history{0}.png", fileId);
            string fullPath = Path.Combine(imageDirectory, fileName).Replace("\\", "/");

            if (File.Exists(fullPath))
            {
                byte[] fileData = File.ReadAllBytes(fullPath);
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image's dimensions.
                currentTexture = new Texture2D(2, 2);
                currentTexture.LoadImage(fileData);
                CalculateFitZoom();
            }
            else
            {
                // For a missing file no texture is created, and only a warning is logged.
                UnityEngine.Debug.LogWarning("[KerbinArchives] File missing on disk at path: " + fullPath);
            }
        }
    }
}
