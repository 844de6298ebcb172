using System.Text;

namespace SottoVox.Tests;

/// <summary>
/// Writes tiny ONNX models (ModelProto, ir_version 8, opset 13) with a hand-rolled protobuf writer.
/// Build a graph with <see cref="Graph"/>: inputs/outputs take dims as int (fixed) or string
/// (symbolic); node attributes are long, float, string or long[]; then <see cref="Graph.Save"/>.
/// </summary>
internal static class TinyOnnx
{
    public const int Float = 1, Int64 = 7;

    /// <summary>
    /// A CTC ear shaped like Parakeet (and the Indic ear): inputs audio_signal float [1,80,T] and
    /// length int64 [1], output "logits" float [1,T,V] = transpose(audio_signal) · weights + bias.
    /// weights is [80,V] (all zeros when null), so with no weights every frame scores just the bias
    /// and the transcript is the bias's best class, once per decoded window.
    /// </summary>
    public static void WriteParakeetLike(string path, float[] bias, float[,]? weights = null,
        string signalInput = "audio_signal")
    {
        int v = bias.Length;
        var w = new float[80 * v];
        if (weights != null)
            for (int b = 0; b < 80; b++)
                for (int c = 0; c < v; c++) w[b * v + c] = weights[b, c];
        new Graph()
            .Input(signalInput, Float, 1, 80, "T")
            .Input("length", Int64, 1)
            .Floats("W", new long[] { 80, v }, w)
            .Floats("bias", new long[] { v }, bias)
            .Node("Transpose", signalInput, "frames", ("perm", new long[] { 0, 2, 1 }))
            .Node("MatMul", "frames,W", "scores")
            .Node("Add", "scores,bias", "logits")
            .Output("logits", Float, 1, "T", v)
            .Save(path);
    }

    /// <summary>
    /// A VITS voice shaped like the Syspin ones: inputs input int64 [1,N], input_lengths int64 [1],
    /// scales float [3]; output "output" float [1, N*samplesPerId] where every token id is repeated
    /// samplesPerId times as its own float value, so the audio spells out the ids that went in.
    /// </summary>
    public static void WriteVitsLike(string path, int samplesPerId)
    {
        new Graph()
            .Input("input", Int64, 1, "N")
            .Input("input_lengths", Int64, 1)
            .Input("scales", Float, 3)
            .Longs("axes", new long[] { 1 }, 2)
            .Longs("reps", new long[] { 3 }, 1, 1, samplesPerId)
            .Longs("flat", new long[] { 2 }, 1, -1)
            .Node("Cast", "input", "f", ("to", (long)Float))
            .Node("Unsqueeze", "f,axes", "col")
            .Node("Tile", "col,reps", "runs")
            .Node("Reshape", "runs,flat", "output")
            .Output("output", Float, 1, "L")
            .Save(path);
    }

    public sealed class Graph
    {
        readonly List<Pb> _nodes = new(), _inits = new(), _inputs = new(), _outputs = new();

        public Graph Input(string name, int elemType, params object[] dims) { _inputs.Add(ValueInfo(name, elemType, dims)); return this; }

        public Graph Output(string name, int elemType, params object[] dims) { _outputs.Add(ValueInfo(name, elemType, dims)); return this; }

        public Graph Floats(string name, long[] dims, params float[] values)
        {
            var raw = new byte[values.Length * 4];
            Buffer.BlockCopy(values, 0, raw, 0, raw.Length);
            return Tensor(name, Float, dims, raw);
        }

        public Graph Longs(string name, long[] dims, params long[] values)
        {
            var raw = new byte[values.Length * 8];
            Buffer.BlockCopy(values, 0, raw, 0, raw.Length);
            return Tensor(name, Int64, dims, raw);
        }

        /// <summary>inputs and outputs are comma-separated tensor names.</summary>
        public Graph Node(string op, string inputs, string outputs, params (string Name, object Value)[] attrs)
        {
            var n = new Pb();
            foreach (var i in inputs.Split(',')) n.S(1, i);
            foreach (var o in outputs.Split(',')) n.S(2, o);
            n.S(3, op + _nodes.Count).S(4, op);
            foreach (var (name, value) in attrs)
            {
                var a = new Pb().S(1, name);
                switch (value)
                {
                    case float f: a.F(2, f).I(20, 1); break;
                    case long i: a.I(3, i).I(20, 2); break;
                    case string s: a.S(4, s).I(20, 3); break;
                    case long[] ints: foreach (var i in ints) a.I(8, i); a.I(20, 7); break;
                    default: throw new ArgumentException("attribute type " + value.GetType());
                }
                n.M(5, a);
            }
            _nodes.Add(n);
            return this;
        }

        public void Save(string path)
        {
            var g = new Pb();
            foreach (var n in _nodes) g.M(1, n);
            g.S(2, "tiny");
            foreach (var t in _inits) g.M(5, t);
            foreach (var i in _inputs) g.M(11, i);
            foreach (var o in _outputs) g.M(12, o);
            var model = new Pb().I(1, 8).M(8, new Pb().S(1, "").I(2, 13)).M(7, g);
            File.WriteAllBytes(path, model.ToArray());
        }

        Graph Tensor(string name, int type, long[] dims, byte[] raw)
        {
            var t = new Pb();
            foreach (var d in dims) t.I(1, d);
            _inits.Add(t.I(2, type).S(8, name).B(9, raw));
            return this;
        }

        static Pb ValueInfo(string name, int elemType, object[] dims)
        {
            var shape = new Pb();
            foreach (var d in dims)
                shape.M(1, d is string p ? new Pb().S(2, p) : new Pb().I(1, Convert.ToInt64(d)));
            var tensor = new Pb().I(1, elemType).M(2, shape);
            return new Pb().S(1, name).M(2, new Pb().M(1, tensor));
        }
    }

    /// <summary>Protobuf wire format: varint (0), fixed32 (5) and length-delimited (2) fields.</summary>
    sealed class Pb
    {
        readonly MemoryStream _s = new();

        public byte[] ToArray() => _s.ToArray();

        public Pb I(int field, long v) { Varint((ulong)(field << 3)); Varint((ulong)v); return this; }

        public Pb F(int field, float v) { Varint((ulong)(field << 3 | 5)); _s.Write(BitConverter.GetBytes(v), 0, 4); return this; }

        public Pb B(int field, byte[] b) { Varint((ulong)(field << 3 | 2)); Varint((ulong)b.Length); _s.Write(b, 0, b.Length); return this; }

        public Pb S(int field, string s) => B(field, Encoding.UTF8.GetBytes(s));

        public Pb M(int field, Pb m) => B(field, m.ToArray());

        void Varint(ulong v)
        {
            for (; v >= 0x80; v >>= 7) _s.WriteByte((byte)(v | 0x80));
            _s.WriteByte((byte)v);
        }
    }
}

/// <summary>A fresh temp directory per test, deleted afterwards; <c>P("a/b")</c> gives a path inside it.</summary>
public abstract class OnnxTempDir : IDisposable
{
    protected readonly string Dir = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "sottovox-" + Guid.NewGuid().ToString("N"))).FullName;

    protected string P(string relative)
    {
        var path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    protected string Write(string relative, string text)
    {
        var path = P(relative);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
