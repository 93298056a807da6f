/*
 * Resource asset that pairs actions with clips by index: Clip finds a name in actions and returns
 * the clip at that position, or null if the name is absent.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
	public sealed class NativeLadyAssets : ScriptableObject
	{
		public const string Look = "lady-natural";
		public GameObject[] models;
		public AnimationClip[] clips;
		public string[] actions;
		public static NativeLadyAssets Load() => Resources.Load<NativeLadyAssets>("NativeLady/Definition");
		public int Index(string action) => Array.IndexOf(actions, action);
		public AnimationClip Clip(string action) { int i = Index(action); return i < 0 ? null : clips[i]; }
	}
}
