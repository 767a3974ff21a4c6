// Stand-in for Unity's audio components (AudioSource and the reverb, echo, high- and low-pass filters):
// settings holders only; no sound is produced.
namespace UnityEngine;

public enum AudioReverbPreset
{
    Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar,
    CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain, ParkingLot, SewerPipe,
    Underwater, Drugged, Dizzy, Psychotic, User,
}

public sealed class AudioSource : Behaviour
{
    public float volume { get; set; } = 1f;
    public float spatialBlend { get; set; }
}

public sealed class AudioReverbFilter : Behaviour
{
    public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
}

public sealed class AudioEchoFilter : Behaviour { }

public sealed class AudioHighPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
    public float highpassResonanceQ { get; set; } = 1f;
}

public sealed class AudioLowPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
    public float lowpassResonanceQ { get; set; } = 1f;
}
