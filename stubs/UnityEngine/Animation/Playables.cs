// Unity stand-in: playable graphs (UnityEngine.Playables). Graphs keep their playables, connections, input
// weights, speeds and local times; a playing graph advances its times each frame. Nothing is sampled.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Only GameTime and Manual exist here, while Unity's enum also has DSPClock (0) and
    /// UnscaledGameTime (2).
    /// </summary>
    public enum DirectorUpdateMode { GameTime = 1, Manual = 3 }

    public interface IPlayable { }
    public interface IPlayableOutput { }

    internal interface IPlayableNode { PlayableNode Node { get; } }
    internal interface IOutputNode { OutputNode Node { get; } }

    internal sealed class GraphData
    {
        internal string name;
        internal bool valid = true, playing;
        internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
        internal readonly List<OutputNode> outputs = new List<OutputNode>();
    }

    internal sealed class PlayableNode
    {
        internal readonly GraphData graph;
        internal bool destroyed;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        internal PlayableNode output;
        internal double time, speed = 1;
        internal AnimationClip clip;
        internal bool clipPlayable, footIK = true;

        internal PlayableNode(GraphData graph, int inputCount)
        {
            this.graph = graph;
            SetInputCount(inputCount);
            graph.nodes.Add(this);
        }

        internal bool Valid => !destroyed && graph.valid;

        internal void SetInputCount(int count)
        {
            while (inputs.Count < count) { inputs.Add(null); weights.Add(0f); }
        }

        // Unity's handle check: a destroyed or never-created playable throws.
        internal static PlayableNode Of(object playable)
        {
            PlayableNode node = ((IPlayableNode)playable).Node;
            if (node == null || !node.Valid) throw new ArgumentException("The Playable is invalid. It has either been Destroyed or was never created.");
            return node;
        }

        internal int CheckInput(int index)
        {
            if (index < 0 || index >= inputs.Count) throw new ArgumentOutOfRangeException(nameof(index), "Input index " + index + " is out of range for a playable with " + inputs.Count + " inputs.");
            return index;
        }

        // A playable's local time moves by its parent's step times its own speed, as do its inputs'.
        internal void Advance(double delta, HashSet<PlayableNode> seen)
        {
            if (destroyed || !seen.Add(this)) return;
            double step = delta * speed;
            time += step;
            foreach (PlayableNode input in inputs) input?.Advance(step, seen);
        }
    }

    internal sealed class OutputNode
    {
        internal readonly GraphData graph;
        internal readonly string name;
        internal readonly Animator target;
        internal PlayableNode source;

        internal OutputNode(GraphData graph, string name, Animator target)
        {
            this.graph = graph;
            this.name = name;
            this.target = target;
            graph.outputs.Add(this);
        }
    }

    public struct PlayableGraph
    {
        static readonly List<GraphData> running = new List<GraphData>();
        static bool ticking;
        internal readonly GraphData data;

        PlayableGraph(GraphData data) { this.data = data; }

        public static PlayableGraph Create(string name) => new PlayableGraph(new GraphData { name = name });

        internal GraphData Data => data != null && data.valid ? data : throw new ArgumentException("This PlayableGraph is invalid. It has either been destroyed or was never created.");

        public bool IsValid() => data != null && data.valid;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => Data.mode = value;

        public void Play()
        {
            GraphData graph = Data;
            graph.playing = true;
            if (!running.Contains(graph)) running.Add(graph);
            if (!ticking) { ticking = true; PlayerLoop.NextFrame(Tick); }
        }

        public void Stop() => Data.playing = false;

        // Advances every playable reachable from the outputs by the given step (Manual graphs move only here).
        public void Evaluate(float deltaTime = 0f) => Advance(Data, deltaTime);

        public void Destroy()
        {
            GraphData graph = Data;
            graph.valid = graph.playing = false;
            running.Remove(graph);
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            PlayableNode from = PlayableNode.Of(source), to = PlayableNode.Of(destination);
            // Each playable here has only output port 0 and feeds one parent, while Unity's
            // playables can have several output ports.
            if (from.graph != Data || to.graph != data || sourceOutputPort != 0 || destinationInputPort < 0) return false;
            to.SetInputCount(destinationInputPort + 1);
            if (from.output != null || to.inputs[destinationInputPort] != null) return false;
            to.inputs[destinationInputPort] = from;
            from.output = to;
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            PlayableNode node = PlayableNode.Of(input);
            PlayableNode source = node.inputs[node.CheckInput(inputPort)];
            if (source == null) return;
            node.inputs[inputPort] = null;
            source.output = null;
        }

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            PlayableNode node = PlayableNode.Of(playable);
            if (node.graph != Data) return;
            if (node.output != null) node.output.inputs[node.output.inputs.IndexOf(node)] = null;
            for (int i = 0; i < node.inputs.Count; i++)
                if (node.inputs[i] != null) { node.inputs[i].output = null; node.inputs[i] = null; }
            foreach (OutputNode output in data.outputs) if (output.source == node) output.source = null;
            node.output = null;
            node.destroyed = true;
            data.nodes.Remove(node);
        }

        static void Advance(GraphData graph, double delta)
        {
            if (delta == 0) return;
            var seen = new HashSet<PlayableNode>();
            foreach (OutputNode output in graph.outputs) output.source?.Advance(delta, seen);
        }

        // Once a frame while any graph plays: graphs on game time move by the frame's delta time.
        static void Tick()
        {
            ticking = false;
            foreach (GraphData graph in running.ToArray())
            {
                if (!graph.valid || !graph.playing) { running.Remove(graph); continue; }
                if (graph.mode == DirectorUpdateMode.GameTime) Advance(graph, Time.deltaTime);
            }
            if (running.Count > 0 && !ticking) { ticking = true; PlayerLoop.NextFrame(Tick); }
        }
    }

    public struct Playable : IPlayable, IPlayableNode
    {
        internal readonly PlayableNode node;
        internal Playable(PlayableNode node) { this.node = node; }
        PlayableNode IPlayableNode.Node => node;
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => ((IPlayableNode)playable).Node?.Valid == true;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => PlayableNode.Of(playable).time;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => PlayableNode.Of(playable).time = value;
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => PlayableNode.Of(playable).speed;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => PlayableNode.Of(playable).speed = value;
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => PlayableNode.Of(playable).inputs.Count;

        // An empty input gives an invalid playable, as Unity's Playable.Null.
        public static Playable GetInput<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            PlayableNode node = PlayableNode.Of(playable);
            return new Playable(node.inputs[node.CheckInput(inputIndex)]);
        }

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            PlayableNode node = PlayableNode.Of(playable);
            return node.weights[node.CheckInput(inputIndex)];
        }

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            PlayableNode node = PlayableNode.Of(playable);
            node.weights[node.CheckInput(inputIndex)] = weight;
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            OutputNode node = ((IOutputNode)output).Node;
            if (node == null || !node.graph.valid) throw new ArgumentException("The PlayableOutput is invalid.");
            node.source = ((IPlayableNode)value).Node;
        }
    }
}
