// Stand-in for the game's part, and the start: loads the plug-in through the stand-in loader, sets up
// a small scene, then runs the commands typed on standard input, one a line. What would be heard and
// shown comes out as the stand-ins' [Audio] and [Render] lines, beside the plug-in's own log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Audio;

Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "garsaRio.dll")));

var mixer = new AudioMixer { name = "Master" };
var soundEffects = new AudioMixerGroup { name = "Sound Effects", audioMixer = mixer };
new AudioMixerGroup { name = "Music", audioMixer = mixer };

var spinny = new GameObject("spinny").AddComponent<EnemySpinny>();

var beamerEnemy = new GameObject("beamer").AddComponent<Enemy>();
beamerEnemy.CenterTransform = new GameObject("beamer centre").transform;
beamerEnemy.CenterTransform.position = new Vector3(12f, 1.5f, -4f);
var laserObject = new GameObject("beamer laser");
var laserSound = laserObject.AddComponent<AudioSource>();
laserSound.maxDistance = 30f;
laserSound.outputAudioMixerGroup = soundEffects;
var beamer = beamerEnemy.gameObject.AddComponent<EnemyBeamer>();
beamer.enemy = beamerEnemy;
beamer.laser = laserObject.AddComponent<SemiLaser>();
var hurtCollider = new GameObject("beamer laser hurt collider").AddComponent<HurtCollider>();
hurtCollider.transform.parent = laserObject.transform;

var player = new GameObject("player").AddComponent<PlayerHealth>();

// The game's sound sources, one object a clip name.
var sources = new Dictionary<string, AudioSource>();
AudioSource Source(string name)
{
    if (!sources.TryGetValue(name, out var source))
    {
        sources[name] = source = new GameObject(name).AddComponent<AudioSource>();
        source.outputAudioMixerGroup = soundEffects;
    }
    return source;
}

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 2);
    string argument = words.Length > 1 ? words[1].Trim() : "";
    bool isNumber = float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
    switch (words[0])
    {
        case "play" when argument != "":
            var source = Source(argument);
            if (source.clip == null) source.clip = new AudioClip { name = argument };
            source.Play();
            break;
        case "oneshot" when argument != "":
            Source(argument).PlayOneShot(new AudioClip { name = argument });
            break;
        case "stop" when argument != "":
            Source(argument).Stop();
            break;
        case "spin" when isNumber:
            spinny.GetAndSyncRandomRotationRPC(number);
            break;
        case "laser":
            hurtCollider.PlayerHurt(player);
            break;
        case "texture" when argument != "":
            var material = new Material { name = "valuable " + argument };
            material.SetTexture("_MainTex", new Texture2D { name = argument });
            new GameObject(argument).AddComponent<Renderer>().sharedMaterials = new[] { material };
            break;
        case "wait" when isNumber:
            Time.Pass(number);
            break;
        default:
            Console.WriteLine("commands: play NAME, oneshot NAME, stop NAME, spin DEGREES, laser, texture NAME, wait SECONDS");
            break;
    }
}
