// Stand-in for Unity's audio components (AudioSource and the reverb, echo, high- and low-pass filters):
// settings holders only; no sound is produced.
namespace UnityEngine;

public sealed class AudioSource : Behaviour { }

public sealed class AudioReverbFilter : Behaviour { }

public sealed class AudioEchoFilter : Behaviour { }

public sealed class AudioHighPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
}

public sealed class AudioLowPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
}
