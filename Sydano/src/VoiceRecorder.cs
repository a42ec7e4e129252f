using System;
using System.Collections;
using System.IO;
using System.Xml;
using UnityEngine;
using Sydano.Common;
using Sydano.Common.Client;

/// <summary>
/// Voice chat: records from the microphone while the chat button is held, uploads the recording
/// (16-bit mono WAV, base64) through uploadvoice and sends its id as a Voice chat message; Play
/// fetches a voice by id from voicestorage and plays it on this object's AudioSource.
/// </summary>
public class VoiceRecorder : MonoBehaviour
{
    private const int maxSeconds = 10;
    private const int frequency = 8000;

    private static AudioClip recording;
    // voices fetched by any thread, played by Update on the main thread
    private static Queue voicesToPlay = new Queue();

    private AudioSource player;

    void Start()
    {
        player = (AudioSource)gameObject.AddComponent(typeof(AudioSource));
    }

    void Update()
    {
        float[] samples = null;
        lock (voicesToPlay.SyncRoot)
        {
            if (voicesToPlay.Count > 0)
            {
                samples = (float[])voicesToPlay.Dequeue();
            }
        }
        if (samples != null && samples.Length > 0)
        {
            AudioClip clip = AudioClip.Create("voice", samples.Length, 1, frequency, false, false);
            clip.SetData(samples, 0);
            player.clip = clip;
            player.Play();
        }
    }

    public static void Record()
    {
        recording = Microphone.Start(null, false, maxSeconds, frequency);
    }

    /// <summary>
    /// Stops the recording, uploads it and sends the Voice message to target: the battle when its
    /// owner is "Battle", else the map chat (world when target is null). Null when nothing was
    /// recorded or the upload failed.
    /// </summary>
    public static ChatMessage StopAndPostData(Hero target)
    {
        if (recording == null)
        {
            return null;
        }
        int length = Microphone.GetPosition(null);
        Microphone.End(null);
        float[] samples = new float[length];
        recording.GetData(samples, 0);
        recording = null;

        string requestURI = CommonGlobals.serverRouter.uploadVoice_Url;
        string requestParams = "ownerid=" + Globals.Me.guidUser + "&voice=" + Uri.EscapeDataString(Convert.ToBase64String(ToWav(samples)));
        string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
        if (data.Contains("error") || data.Contains("invalid"))
        {
            Utils.WriteLog("uploadvoice returns:" + data, LogLevel.Error);
            MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
            return null;
        }
        XmlDocument document = new XmlDocument();
        document.LoadXml(data);
        string voiceId = document.SelectSingleNode("voice/id").InnerText;

        ChatMessage msg = new ChatMessage(Globals.Me.PlayerHero, target, voiceId, ChatType.Voice);
        if (target != null && target.ownerid == "Battle")
        {
            Globals.battleAgent.Chat(msg);
        }
        else
        {
            Globals.mapAgent.Chat(msg);
        }
        return msg;
    }

    /// <summary>
    /// voiceId is the voice id of a Voice chat message.
    /// </summary>
    public static void Play(string voiceId)
    {
        string requestURI = CommonGlobals.serverRouter.voiceStorage_Url;
        string requestParams = "id=" + voiceId;
        string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
        if (data.Contains("error") || data.Contains("invalid"))
        {
            Utils.WriteLog("voicestorage returns:" + data + "\ndata=" + requestParams, LogLevel.Error);
            return;
        }
        try
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(data);
            float[] samples = FromWav(Convert.FromBase64String(document.SelectSingleNode("voice/data").InnerText));
            lock (voicesToPlay.SyncRoot)
            {
                voicesToPlay.Enqueue(samples);
            }
        }
        catch (Exception e)
        {
            Utils.WriteLog("VoiceRecorder.Play occurs error:" + e, LogLevel.Error);
        }
    }

    private static byte[] ToWav(float[] samples)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + samples.Length * 2);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);          // PCM
        writer.Write((short)1);          // mono
        writer.Write(frequency);
        writer.Write(frequency * 2);     // bytes per second
        writer.Write((short)2);          // block align
        writer.Write((short)16);         // bits per sample
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(samples.Length * 2);
        for (int i = 0; i < samples.Length; i++)
        {
            writer.Write((short)(Math.Max(-1f, Math.Min(1f, samples[i])) * 32767));
        }
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Samples of a 16-bit mono WAV as ToWav writes it (44-byte header).
    /// </summary>
    private static float[] FromWav(byte[] wav)
    {
        float[] samples = new float[(wav.Length - 44) / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = BitConverter.ToInt16(wav, 44 + i * 2) / 32768f;
        }
        return samples;
    }
}
