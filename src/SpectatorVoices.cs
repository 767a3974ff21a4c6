using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace RefinedSpectating;

// Other spectators' voices, cleaned while the local player is dead: the facility's reverb and echo
// off, a gentle high-pass (rumble) and low-pass (hiss). Works in LateUpdate, after the game has set
// its own voice effects, and gives back exactly what it changed.
internal sealed class SpectatorVoices : MonoBehaviour
{
    private const float HighPass = 100f;
    private const float LowPass = 8000f;

    private readonly List<Voice> _voices = new();

    private void LateUpdate()
    {
        // The Runner's steps each have a try; this one runs on its own, so it needs its own.
        try
        {
            Clean();
        }
        catch (Exception e)
        {
            DiagnosticsTelemetry.Errors++;
            Plugin.Log.LogWarning("Spectator voices: " + e.Message);
        }
    }

    private void Clean()
    {
        foreach (Voice v in _voices)
        {
            v.Seen = false;
        }
        Settings cfg = Plugin.Cfg;
        PlayerControllerB me = Spectator.Local();
        StartOfRound round = StartOfRound.Instance;
        if (cfg.Enabled.Value && cfg.CleanSpectatorVoices.Value && me != null && me.isPlayerDead
            && round != null && round.allPlayerScripts != null)
        {
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || p == me || !p.isPlayerDead || p.currentVoiceChatAudioSource == null)
                {
                    continue;
                }
                Voice v = Find(p.currentVoiceChatAudioSource);
                v.Seen = true;
                v.Take();
            }
        }
        // A voice not cleaned this frame (we live again, the setting is off, its player lives or
        // left) gets its own values back.
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            if (!_voices[i].Seen)
            {
                _voices[i].Give();
                _voices.RemoveAt(i);
            }
        }
    }

    // By reference: Unity's == would call any two destroyed sources equal.
    private Voice Find(AudioSource source)
    {
        foreach (Voice v in _voices)
        {
            if (ReferenceEquals(v.Source, source)) return v;
        }
        var added = new Voice(source);
        _voices.Add(added);
        return added;
    }

    // One voice's filters and the game's own values for everything this class overrides.
    private sealed class Voice
    {
        public readonly AudioSource Source;
        public bool Seen;
        private readonly AudioReverbFilter _reverb;
        private readonly AudioEchoFilter _echo;
        private readonly AudioHighPassFilter _high;
        private readonly AudioLowPassFilter _low;
        private bool _reverbOn, _echoOn, _highOn, _lowOn;
        private float _highCut, _lowCut;

        public Voice(AudioSource source)
        {
            Source = source;
            _reverb = source.GetComponent<AudioReverbFilter>();
            _echo = source.GetComponent<AudioEchoFilter>();
            _high = source.GetComponent<AudioHighPassFilter>();
            _low = source.GetComponent<AudioLowPassFilter>();
            // First sight: everything on the voice is the game's.
            SaveFlags();
            _highCut = _high != null ? _high.cutoffFrequency : 0f;
            _lowCut = _low != null ? _low.cutoffFrequency : 0f;
        }

        public void Take()
        {
            // A voice that no longer shows exactly our values was set again by the game since the
            // last frame, so its flags now are the game's. A cutoff is the game's whenever it differs
            // from ours: the game never picks exactly 100 or 8000 Hz.
            if (!Ours()) SaveFlags();
            if (_high != null && _high.cutoffFrequency != HighPass) _highCut = _high.cutoffFrequency;
            if (_low != null && _low.cutoffFrequency != LowPass) _lowCut = _low.cutoffFrequency;
            if (_reverb != null) _reverb.enabled = false;
            if (_echo != null) _echo.enabled = false;
            if (_high != null) { _high.enabled = true; _high.cutoffFrequency = HighPass; }
            if (_low != null) { _low.enabled = true; _low.cutoffFrequency = LowPass; }
        }

        // The flags go back only while the whole voice is as we left it; otherwise the game has
        // written its own since (a player who lives again), and they stand. A cutoff still at ours
        // always goes back.
        public void Give()
        {
            if (Ours())
            {
                if (_reverb != null) _reverb.enabled = _reverbOn;
                if (_echo != null) _echo.enabled = _echoOn;
                if (_high != null) _high.enabled = _highOn;
                if (_low != null) _low.enabled = _lowOn;
            }
            if (_high != null && _high.cutoffFrequency == HighPass) _high.cutoffFrequency = _highCut;
            if (_low != null && _low.cutoffFrequency == LowPass) _low.cutoffFrequency = _lowCut;
        }

        // A filter that is missing or destroyed counts as ours: there is nothing on it to keep.
        private bool Ours() =>
            (_reverb == null || !_reverb.enabled) && (_echo == null || !_echo.enabled)
            && (_high == null || _high.enabled && _high.cutoffFrequency == HighPass)
            && (_low == null || _low.enabled && _low.cutoffFrequency == LowPass);

        private void SaveFlags()
        {
            if (_reverb != null) _reverbOn = _reverb.enabled;
            if (_echo != null) _echoOn = _echo.enabled;
            if (_high != null) _highOn = _high.enabled;
            if (_low != null) _lowOn = _low.enabled;
        }
    }
}
