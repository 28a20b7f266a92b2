using UnityEngine;
using UnityEngine.Video;
using System.IO;

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public class IntroPlayerMod : MonoBehaviour
{
    private GameObject videoObj;
    private GameObject cameraObj;
    private VideoPlayer videoPlayer;
    private bool isPlaying = false;
    /// <summary>
    /// Static so it survives scene loads; any later instance of this add-on destroys itself, so the
    /// intro plays once per game session.
    /// </summary>
    private static bool hasRun = false;

    private string videoPath
    {
        get
        {
            return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/NorvoRo/Plugins/INTRO/INTRO.mp4");
        }
    }

    void Awake()
    {
        if (hasRun)
        {
            Destroy(this);
            return;
        }
        hasRun = true;
        // Kept across scene loads like its camera and player, so the delay, skip keys and cleanup go on.
        DontDestroyOnLoad(this);

        Debug.Log("[IntroPlayerMod] Initialized priority boot. Starting black screen buffer...");

        // With no video file, no camera is created and the add-on removes itself, so startup goes
        // on without a black screen.
        if (!File.Exists(videoPath))
        {
            Debug.LogError("[IntroPlayerMod] Intro video not found at: " + videoPath);
            Destroy(this);
            return;
        }

        // Create a solid black background camera immediately on boot
        CreateBlackScreenCamera();

        // Delay the actual video loading/playback by 2.5 seconds
        StartCoroutine(DelayedVideoStartup(2.5f));
    }

    private void CreateBlackScreenCamera()
    {
        try
        {
            cameraObj = new GameObject("KSP_PriorityIntroCamera");
            // Kept across scene loads so the black screen stays up while the game switches scenes
            // during startup.
            DontDestroyOnLoad(cameraObj);

            Camera bgCam = cameraObj.AddComponent<Camera>();
            bgCam.clearFlags = CameraClearFlags.SolidColor;
            bgCam.backgroundColor = Color.black;

            // Depth 99999 makes this black camera render after (on top of) the other startup cameras.
            bgCam.depth = 99999f;
        }
        catch (System.Exception e)
        {
            Debug.LogError("[IntroPlayerMod] Error creating black screen camera: " + e.Message);
        }
    }

    System.Collections.IEnumerator DelayedVideoStartup(float delaySeconds)
    {
        // Keep the screen black for the given delay before starting the video
        yield return new WaitForSecondsRealtime(delaySeconds);

        try
        {
            videoObj = new GameObject("KSP_PriorityVideoPlayer");
            DontDestroyOnLoad(videoObj);

            videoPlayer = videoObj.AddComponent<VideoPlayer>();
            videoPlayer.playOnAwake = false;
            videoPlayer.source = VideoSource.Url;
            videoPlayer.url = videoPath;
            // CameraFarPlane draws the video on the far plane of the black camera, so the video
            // covers the whole screen behind nothing else.
            videoPlayer.renderMode = VideoRenderMode.CameraFarPlane;

            if (cameraObj != null)
            {
                // Ordered to render on our custom black screen target camera
                videoPlayer.targetCamera = cameraObj.GetComponent<Camera>();
            }

            videoPlayer.loopPointReached += OnVideoFinished;
            // A file that cannot be prepared ends the intro, so the black camera does not stay up.
            videoPlayer.errorReceived += (VideoPlayer source, string message) =>
            {
                Debug.LogError("[IntroPlayerMod] Video player error: " + message);
                CleanupAndExit();
            };

            // Asynchronous preparation
            videoPlayer.Prepare();
            // Registered after Prepare() is called; the handler only plays when videoPlayer still
            // exists, so a skip or cleanup before preparation finishes never restarts playback.
            videoPlayer.prepareCompleted += (VideoPlayer source) =>
            {
                if (videoPlayer != null)
                {
                    videoPlayer.Play();
                    isPlaying = true;
                    Debug.Log("[IntroPlayerMod] Buffered video loaded and playing smoothly.");
                }
            };
        }
        catch (System.Exception e)
        {
            Debug.LogError("[IntroPlayerMod] Exception encountered during video startup: " + e.Message);
            CleanupAndExit();
        }
    }

    void Update()
    {
        // Skip keys are ignored during the black-screen delay and while preparing, since isPlaying
        // becomes true only once playback starts.
        if (isPlaying)
        {
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape))
            {
                Debug.Log("[IntroPlayerMod] Intro skipped by user.");
                StopAndCleanup();
            }
        }
    }

    private void OnVideoFinished(VideoPlayer vp)
    {
        Debug.Log("[IntroPlayerMod] Intro finished naturally.");
        StopAndCleanup();
    }

    private void StopAndCleanup()
    {
        // Makes repeated calls harmless: once the player is stopped and both objects are gone, a
        // second skip key or finish event does nothing.
        if (!isPlaying && videoObj == null && cameraObj == null) return;

        isPlaying = false;

        if (videoPlayer != null)
        {
            videoPlayer.Stop();
            // Unsubscribing before destruction keeps a late loopPointReached from running cleanup
            // a second time.
            videoPlayer.loopPointReached -= OnVideoFinished;
        }

        CleanupAndExit();
    }

    private void CleanupAndExit()
    {
        if (videoObj != null) Destroy(videoObj);
        if (cameraObj != null) Destroy(cameraObj);

        Debug.Log("[IntroPlayerMod] Execution complete. Handed control back to KSP asset loading.");
        // Removing the component also stops Update from polling keys.
        Destroy(this);
    }
}
