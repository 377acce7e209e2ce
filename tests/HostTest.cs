using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvoTia;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvoTia.Tests
{
    /// <summary>Each test gets a fresh scene from the example's host, no saved config, and the printed output.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly StringWriter Output = new StringWriter();
        readonly TextWriter stdout = System.Console.Out;

        protected HostTest()
        {
            Host.Reset();
            Directory.CreateDirectory(Path.GetDirectoryName(Host.ConfigPath));
            File.Delete(Host.ConfigPath);
            Host.BuildScene();
            System.Console.SetOut(Output);
        }

        public void Dispose()
        {
            Host.Reset();
            System.Console.SetOut(stdout);
        }

        /// <summary>Loads the plug-in with instant fades, so one frame shows the final state.</summary>
        protected static void Load()
        {
            Host.LoadPlugin();
            Settings.FadeTime.Value = 0f;
            Settings.HlFadeTime.Value = 0f;
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Host.RunFrame();
        }

        protected static List<T> Shown<T>(string name) where T : Graphic
            => Host.Shown().OfType<T>().Where(g => g.gameObject.name == name).ToList();

        protected static List<Image> Arrows() => Shown<Image>("SolvoTia_Arrow");

        protected static List<string> Labels() => Shown<Text>("SolvoTia_ArrowLabel").Select(t => t.text).ToList();

        /// <summary>The way the arrow's tip points on screen.</summary>
        protected static Vector3 Pointing(Graphic arrow) => arrow.transform.rotation * Vector3.up;
    }
}
