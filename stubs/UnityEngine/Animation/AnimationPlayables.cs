// Unity stand-in: animation playables (UnityEngine.Animations): mixers, clip playables and the Animator output.
using System;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationMixerPlayable : IPlayable, IPlayableNode
    {
        internal readonly PlayableNode node;
        AnimationMixerPlayable(PlayableNode node) { this.node = node; }
        PlayableNode IPlayableNode.Node => node;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable(new PlayableNode(graph.Data, inputCount));

        public static implicit operator Playable(AnimationMixerPlayable playable) => new Playable(playable.node);
    }

    public struct AnimationClipPlayable : IPlayable, IPlayableNode
    {
        internal readonly PlayableNode node;
        AnimationClipPlayable(PlayableNode node) { this.node = node; }
        PlayableNode IPlayableNode.Node => node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) =>
            new AnimationClipPlayable(new PlayableNode(graph.Data, 0) { clip = clip, clipPlayable = true });

        public AnimationClip GetAnimationClip() => PlayableNode.Of(this).clip;
        public void SetApplyFootIK(bool value) => PlayableNode.Of(this).footIK = value;

        public static implicit operator Playable(AnimationClipPlayable playable) => new Playable(playable.node);
        public static explicit operator AnimationClipPlayable(Playable playable)
        {
            PlayableNode node = ((IPlayableNode)playable).Node;
            if (node != null && node.Valid && !node.clipPlayable) throw new InvalidCastException("Incompatible handle: the playable is not an AnimationClipPlayable.");
            return new AnimationClipPlayable(node);
        }
    }

    public struct AnimationPlayableOutput : IPlayableOutput, IOutputNode
    {
        internal readonly OutputNode node;
        AnimationPlayableOutput(OutputNode node) { this.node = node; }
        OutputNode IOutputNode.Node => node;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput(new OutputNode(graph.Data, name, target));
    }
}
