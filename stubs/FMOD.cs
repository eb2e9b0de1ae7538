/*
 * Stand-in for FMOD for Unity (FMODUnity) and FMOD's core API (FMOD), which can't be had here:
 * nothing is heard. What plays is recorded in RuntimeManager.Played (what, where, how loud) for
 * the host and the tests; a sound made from a missing file is FMOD's file-not-found result.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FMOD
{
    public enum RESULT { OK, ERR_FILE_NOTFOUND }
    public enum MODE : uint { DEFAULT = 0, _3D = 0x10 }
    public struct VECTOR { public float x, y, z; }
    public struct ChannelGroup { }

    public struct Sound
    {
        internal string file;
    }

    public struct Channel
    {
        internal FMODUnity.PlayedSound played;

        public RESULT set3DAttributes(ref VECTOR pos, ref VECTOR vel)
        {
            played.Position = new Vector3(pos.x, pos.y, pos.z);
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            played.Volume = volume;
            return RESULT.OK;
        }
    }

    public struct System
    {
        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = new Sound { file = name };
            return File.Exists(name) ? RESULT.OK : RESULT.ERR_FILE_NOTFOUND;
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = new Channel { played = new FMODUnity.PlayedSound { What = sound.file } };
            FMODUnity.RuntimeManager.Played.Add(channel.played);
            return RESULT.OK;
        }
    }
}

namespace FMODUnity
{
    public struct EventReference
    {
        public string Path;

        public EventReference(string path) => Path = path;
    }

    // One sound that played: an event's path or a file's, its position and its volume.
    public class PlayedSound
    {
        public string What;
        public Vector3 Position;
        public float Volume = 1f;
    }

    public static class RuntimeManager
    {
        public static readonly List<PlayedSound> Played = new();
        public static FMOD.System CoreSystem => default;

        public static void PlayOneShot(EventReference eventReference, Vector3 position) =>
            Played.Add(new PlayedSound { What = eventReference.Path, Position = position });
    }
}
