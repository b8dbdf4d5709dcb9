/*
 * Loops a bundled silent audio resource, posting start and stop work to the given Handler so both
 * run on its looper thread in posting order and share the player field without locking.
 */
namespace Babel.Android.Utils;

using System;
using System.Diagnostics.CodeAnalysis;

using global::Android.Media;
using global::Android.OS;

using NLog;

public class SilencePlayer(Handler handler)
{
    [SuppressMessage("StyleCop", "SA1312:Variable names must begin with lower-case letter", Justification = "Reviewed.")]
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private MediaPlayer? mediaPlayer;

    public void Start() => handler.Post(() =>
    {
        try
        {
            // A second Start leaves the running player alone.
            if (this.mediaPlayer is not null)
                return;
            Logger.Debug("Start");
            this.mediaPlayer = MediaPlayer.Create(global::Android.App.Application.Context, Resource.Raw.silence);
            // Create returns null when preparation fails; the null field lets a later Start retry.
            if (this.mediaPlayer is null)
                return;
            this.mediaPlayer.Looping = true;
            this.mediaPlayer.Start();
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    });

    public void Stop() => handler.Post(() =>
    {
        try
        {
            if (this.mediaPlayer is null)
                return;
            Logger.Debug("Stop");
            this.mediaPlayer.Stop();
            this.mediaPlayer.Release();
            // Cleared after Release so the next Start builds a new player.
            this.mediaPlayer = null;
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    });
}
