/*
 * Runs the intro-video and waiting-music add-ons on Engine's clock. The intro tests put a
 * one-second MP4 into the game copy and step time: a black camera appears at once, the video
 * starts about 2.5 s later on that camera's far plane, and when it ends or is skipped the camera,
 * the player and the IntroPlayerMod object are destroyed. The music tests check the looping
 * AudioSource made for the loading and main-menu scenes, and the log line for each way the file
 * can fail to load.
 */
using System.IO;
using System.Linq;
using System.Text;
using StandIn;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

public class MediaTests
{
    const string Intro = "GameData/NorvoRo/Plugins/INTRO/INTRO.mp4", Music = "GameData/NorvoRo/Plugins/thewaitinggame/wait.ogg";

    /// <summary>A 1 s MP4: a moov box holding an mvhd of time scale 100 and duration 100.</summary>
    static byte[] Mp4()
    {
        var b = Encoding.ASCII.GetBytes("\0\0\0$moov\0\0\0\u001cmvhd" + new string('\0', 20));
        b[31] = b[35] = 100;
        return b;
    }

    /// <summary>
    /// Destroyed objects are not returned, so an empty result means no live object of the type
    /// remains.
    /// </summary>
    static T[] All<T>() where T : Object { return Object.FindObjectsOfType<T>(); }

    [Fact]
    public void IntroBlacksTheScreenThenPlaysOnceToItsEndAcrossSceneLoads()
    {
        Harness.NewGame(d => Harness.Write(d, Intro, Mp4()));
        var cam = Assert.Single(All<Camera>());
        // The highest depth and a solid black clear draw over every other camera, which blanks the
        // screen until the video is ready.
        Assert.Equal((99999f, CameraClearFlags.SolidColor, Color.black), (cam.depth, cam.clearFlags, cam.backgroundColor));
        GameHost.LoadScene(GameScenes.MAINMENU);
        // The player appears between 2.48 s and two frames later; the skip test finds it already
        // playing at 2.52 s.
        Engine.RunSeconds(2.48f);
        Assert.Empty(All<VideoPlayer>());
        Engine.RunFrames(2);
        var video = Assert.Single(All<VideoPlayer>());
        Assert.True(video.isPlaying);
        Assert.Same(cam, video.targetCamera);
        Assert.Equal(VideoRenderMode.CameraFarPlane, video.renderMode);
        // The clip lasts 1 s, so it must still be playing at 0.98 s and end on its own a frame
        // later.
        Engine.RunSeconds(0.98f);
        Assert.True(video.isPlaying);
        Engine.RunFrames(1);
        Assert.True(Harness.Logged("Intro finished naturally"));
        // Unity's == reports destroyed objects as null.
        Assert.True(cam == null && video == null);
        Assert.Empty(All<IntroPlayerMod>());

        // A later scene load must not start the intro again: no camera appears, and "Starting
        // black screen" is logged once in the whole run.
        GameHost.LoadScene(GameScenes.LOADING);
        Engine.RunSeconds(3);
        Assert.Empty(All<Camera>());
        Assert.Single(Engine.Log, l => l.Contains("Starting black screen"));
    }

    [Theory]
    [InlineData(KeyCode.Space)]
    [InlineData(KeyCode.Return)]
    [InlineData(KeyCode.Escape)]
    public void IntroSkipKeyWorksOnlyWhilePlaying(KeyCode key)
    {
        Harness.NewGame(d => Harness.Write(d, Intro, Mp4()));
        // A press before the player exists must be ignored, otherwise the video would never
        // appear.
        Engine.Press(key);
        Engine.RunSeconds(2.52f);
        var cam = Assert.Single(All<Camera>());
        var video = Assert.Single(All<VideoPlayer>());
        Assert.True(video.isPlaying);
        Engine.Press(key);
        Engine.RunFrame();
        Assert.True(cam == null && video == null);
        Assert.Empty(All<IntroPlayerMod>());
        Engine.RunSeconds(2);
        Assert.Single(Engine.Log, l => l.Contains("Intro skipped"));
        Assert.False(Harness.Logged("finished naturally"));
    }

    [Theory]
    [InlineData(null, "[ERR] [IntroPlayerMod] Intro video not found at: ")]
    [InlineData("not a video", "[ERR] [IntroPlayerMod] Video player error: ")]
    public void IntroWithoutAPlayableFileLogsTheErrorAndLeavesNoCamera(string bytes, string logged)
    {
        Harness.NewGame(d =>
        {
            // null removes the copied file; any other text is an unplayable video and reaches the
            // player's error path.
            if (bytes == null) File.Delete(Path.Combine(d, Intro));
            else Harness.Write(d, Intro, Encoding.ASCII.GetBytes(bytes));
        });
        Engine.RunSeconds(3);
        Assert.True(Harness.Logged(logged));
        Assert.Empty(All<Camera>());
        Assert.Empty(All<IntroPlayerMod>());
        Assert.Empty(All<VideoPlayer>());
    }

    [Fact]
    public void WaitingMusicLoopsThroughLoadingAndMainMenuAndStopsInAnotherScene()
    {
        // Only the first bytes look like Ogg; the clip is expected to take its name, "wait", from
        // the file.
        Harness.NewGame(d => Harness.Write(d, Music, Encoding.ASCII.GetBytes("OggS made")));
        Engine.RunFrame();
        var source = Assert.Single(All<AudioSource>());
        Assert.Equal(("wait", true, 1f, true), (source.clip.name, source.loop, source.volume, source.isPlaying));
        GameHost.LoadScene(GameScenes.MAINMENU);
        Engine.RunFrames(5);
        Assert.True(source.isPlaying);
        // The tracking station stops the music, and going back to the main menu afterwards does
        // not start it again.
        GameHost.LoadScene(GameScenes.TRACKSTATION);
        Engine.RunFrame();
        Assert.False(source.isPlaying);
        GameHost.LoadScene(GameScenes.MAINMENU);
        Engine.RunFrames(5);
        Assert.False(source.isPlaying);
    }

    [Theory]
    [InlineData(null, false, "[WRN] [TheWaitingGame] Could not find audio file at: ")]
    [InlineData("RIFF", false, "[ERR] [TheWaitingGame] DownloadHandler returned a null AudioClip.")]
    [InlineData("OggS", true, "[ERR] [TheWaitingGame] Failed to load audio: ")]
    public void WaitingMusicThatCannotBeReadLogsWhyAndPlaysNothing(string bytes, bool goneBeforeRead, string logged)
    {
        var dir = Harness.NewGame(d =>
        {
            if (bytes == null) File.Delete(Path.Combine(d, Music));
            else Harness.Write(d, Music, Encoding.ASCII.GetBytes(bytes));
        });
        // The file exists when the game starts but is gone before any frame runs, so the add-on
        // finds the file and then fails to read it.
        if (goneBeforeRead) File.Delete(Path.Combine(dir, Music));
        Engine.RunFrames(3);
        Assert.True(Harness.Logged(logged));
        Assert.Empty(All<AudioSource>());
    }
}
