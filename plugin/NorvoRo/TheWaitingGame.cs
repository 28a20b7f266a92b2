/*
 * Plays a looping OGG track from the mod's GameData folder while the game is loading and at the
 * main menu. Awake resolves the file path and starts a coroutine that loads the clip and attaches
 * a looping AudioSource. Update checks the current scene every frame and stops playback once the
 * game enters any other scene. Nothing in this class calls Play again afterwards.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace NorvoRo
{
    /// <summary>
    /// Startup.Instantly with once set to true creates a single instance right at game start.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class TheWaitingGame : MonoBehaviour
    {
        private AudioSource audioSource;

        private void Awake()
        {
            // Keeping the object across scene loads lets the music carry from loading into the
            // main menu, and lets Update see the scene change.
            DontDestroyOnLoad(this);

            string relativePath = @"NorvoRo/Plugins/thewaitinggame/wait.ogg";
            
            // KSPUtil.ApplicationRootPath gives the base KSP directory.
            string fullPath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", relativePath);

            if (File.Exists(fullPath))
            {
                StartCoroutine(LoadAndPlayAudio(fullPath));
            }
            else
            {
                Debug.LogWarning("[TheWaitingGame] Could not find audio file at: " + fullPath);
            }
        }

        private IEnumerator LoadAndPlayAudio(string path)
        {
            string url = "file://" + path;

            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.OGGVORBIS))
            {
                yield return www.SendWebRequest();

                if (string.IsNullOrEmpty(www.error))
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    
                    if (clip != null)
                    {
                        // The AudioSource is added only after a successful load, so on a missing
                        // file or failed request audioSource stays null and Update does nothing.
                        audioSource = gameObject.AddComponent<AudioSource>();
                        audioSource.clip = clip;
                        audioSource.loop = true;
                        audioSource.volume = 1.0f;
                        audioSource.Play();
                        
                        Debug.Log("[TheWaitingGame] Successfully playing wait.ogg");
                    }
                    else
                    {
                        Debug.LogError("[TheWaitingGame] DownloadHandler returned a null AudioClip.");
                    }
                }
                else
                {
                    Debug.LogError("[TheWaitingGame] Failed to load audio: " + www.error);
                }
            }
        }

        private void Update()
        {
            // Stop music once the game has left the loading screen and the main menu
            if (HighLogic.LoadedScene != GameScenes.MAINMENU && HighLogic.LoadedScene != GameScenes.LOADING)
            {
                // The isPlaying check means Stop runs once rather than on every later frame.
                if (audioSource != null && audioSource.isPlaying)
                {
                    audioSource.Stop();
                }
            }
        }
    }
}
