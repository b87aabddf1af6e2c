using System.Numerics;
using System.Text.Json;
using Needle.Diagnostics;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Needle.Rendering.Live;

/// A static mesh loaded from a glb file and pushed to the GPU —
/// positions, normals, texture coordinates and indices, with the
/// first mesh node's transform applied and the materials' pictures
/// kept beside the geometry. The model is drawn as itself, without
/// any skeletal animation.
public sealed class LiveModel : IDisposable
{
    private readonly List<LiveTexture> textures;

    public ID3D11Buffer VertexBuffer { get; }
    public ID3D11ShaderResourceView Vertices { get; }
    public ID3D11Buffer Indices { get; }
    public IReadOnlyList<Part> Parts { get; }
    public Vector3 Centre { get; }
    public float Height { get; }
    public int IndexCount { get; }

    private LiveModel(ID3D11Buffer vb, ID3D11ShaderResourceView vertices, ID3D11Buffer ib,
        List<Part> parts, Vector3 centre, float height, int indexCount, List<LiveTexture> textures)
    {
        VertexBuffer = vb;
        Vertices = vertices;
        Indices = ib;
        Parts = parts;
        Centre = centre;
        Height = height;
        IndexCount = indexCount;
        this.textures = textures;
    }

    /// One textured stretch of a mesh's triangles.
    /// <param name="Offset">Where its indices start.</param>
    /// <param name="Count">How many there are.</param>
    /// <param name="Texture">Its base-colour picture, when it has one —
    /// <c>null</c> when it doesn't.</param>
    /// <param name="Normals">Its normal map, when it has one —
    /// <c>null</c> when it doesn't.</param>
    public readonly record struct Part(
        int Offset, int Count,
        ID3D11ShaderResourceView? Texture,
        ID3D11ShaderResourceView? Normals);

    /// Draws the whole mesh. Vertices are bound to the vertex shader at
    /// <paramref name="slot"/>, indices are read by the input assembler,
    /// and each part's picture and normal map go to the pixel shader
    /// where a slot is given for them. A part without a picture gets a
    /// white one, and one without a normal map a flat one.
    public void Draw(LiveGpu gpu, int slot = 0, int textureSlot = -1, int normalSlot = -1)
    {
        var c = gpu.Context;
        // Vertices are read from a shader resource rather than from input-assembler vertex
        // buffers.
        c.VSSetShaderResource((uint)slot, Vertices);
        c.IASetIndexBuffer(Indices, Format.R32_UInt, 0);
        foreach (var part in Parts)
        {
            // A negative slot means the pixel shader samples no such texture, so nothing is bound
            // for it.
            if (textureSlot >= 0)
                c.PSSetShaderResource((uint)textureSlot, part.Texture ?? gpu.White);
            if (normalSlot >= 0)
                c.PSSetShaderResource((uint)normalSlot, part.Normals ?? gpu.FlatNormal);
            c.DrawIndexed((uint)part.Count, (uint)part.Offset, 0);
        }
    }

    /// Loads every mesh of a glb (binary glTF): the primitives' positions,
    /// normals and texture coordinates, transformed by the first mesh
    /// node's matrix or its translation, rotation and scale.
    public static LiveModel Load(LiveGpu gpu, string path)
    {
        var data = File.ReadAllBytes(path);
        // The file must start with the glTF magic and be longer than 20 bytes.
        if (data.Length <= 20 || data[0] != 'g' || data[1] != 'l' || data[2] != 'T' || data[3] != 'F')
            throw new InvalidDataException("not a binary glTF file");

        // Chunks: JSON first, then the binary.
        var offset = 12;
        JsonDocument? json = null;
        var bin = default(ArraySegment<byte>);
        // An unset JsonElement has ValueKind Undefined, and TextureFor checks for that before
        // indexing.
        JsonElement views = default, accessors = default, materials = default, textureList = default, images = default;
        // These are assigned inside the try before any local function that reads them is called.
        Dictionary<int, LiveTexture> loaded = null!;
        List<LiveTexture> made = null!;
        // The 12-byte file header is skipped. Each chunk starts with an 8-byte length and type.
        while (offset + 8 <= data.Length)
        {
            var length = Int32At(offset);
            var type = Int32At(offset + 4);
            // A chunk that claims more bytes than remain is cut to the end of the file.
            var chunk = new ArraySegment<byte>(data, offset + 8, Math.Min(length, data.Length - offset - 8));
            if (type == 0x4E4F534A) json = JsonDocument.Parse(chunk);      // "JSON"
            if (type == 0x004E4942) bin = chunk;                            // "BIN"
            offset += 8 + length;
        }
        if (json is null) throw new InvalidDataException("no JSON chunk");

        try
        {
            var root = json.RootElement;
            // Any required extension is rejected, because none of them is handled here.
            if (root.TryGetProperty("extensionsRequired", out var required) && required.GetArrayLength() > 0)
                throw new InvalidDataException($"the model needs {required}");
            accessors = root.GetProperty("accessors");
            views = root.GetProperty("bufferViews");
            var meshes = root.GetProperty("meshes");
            images = root.TryGetProperty("images", out var im) ? im : default;
            textureList = root.TryGetProperty("textures", out var tl) ? tl : default;
            materials = root.TryGetProperty("materials", out var m) ? m : default;
            loaded = new Dictionary<int, LiveTexture>();
            made = new List<LiveTexture>();

            // The first mesh node's transform — its matrix, or its
            // translation, rotation and scale.
            var transform = Float4x4.Identity;
            // Only the first node that has a mesh supplies the transform, and it is applied to
            // every mesh in the file.
            if (root.TryGetProperty("nodes", out var nodes))
                foreach (var node in nodes.EnumerateArray())
                {
                    if (!node.TryGetProperty("mesh", out _)) continue;
                    // A matrix with exactly 16 entries takes precedence. Otherwise the node's
                    // translation, rotation and scale are used, each defaulting to identity.
                    if (node.TryGetProperty("matrix", out var matrix) && matrix.GetArrayLength() == 16)
                    {
                        float M(int i) => (float)matrix[i].GetDouble();
                        transform = new Float4x4(
                            new Vector4(M(0), M(1), M(2), M(3)),
                            new Vector4(M(4), M(5), M(6), M(7)),
                            new Vector4(M(8), M(9), M(10), M(11)),
                            new Vector4(M(12), M(13), M(14), M(15)));
                        break;
                    }
                    var translation = node.TryGetProperty("translation", out var tr)
                        ? new Vector3((float)tr[0].GetDouble(), (float)tr[1].GetDouble(), (float)tr[2].GetDouble())
                        : Vector3.Zero;
                    var rotation = node.TryGetProperty("rotation", out var q)
                        ? new Quaternion((float)q[0].GetDouble(), (float)q[1].GetDouble(), (float)q[2].GetDouble(), (float)q[3].GetDouble())
                        : Quaternion.Identity;
                    var scale = node.TryGetProperty("scale", out var s)
                        ? new Vector3((float)s[0].GetDouble(), (float)s[1].GetDouble(), (float)s[2].GetDouble())
                        : Vector3.One;
                    // The order matches glTF's T * R * S.
                    transform = Float4x4.Translation(translation) * Float4x4.Rotation(rotation) * Float4x4.Scale(scale);
                    break;
                }

            // Every vertex of every primitive, stored as position /
            // normal / texture coordinate. A primitive without its own
            // normals or coordinates gets an upward normal and a zero
            // coordinate.
            var vertices = new List<Vector4>();
            var indices = new List<uint>();
            var parts = new List<(int Offset, int Count, int Material)>();
            // The bounds start inverted so that the first position sets both min and max.
            var min = new Vector3(float.MaxValue); var max = -min;
            foreach (var mesh in meshes.EnumerateArray())
            {
                if (!mesh.TryGetProperty("primitives", out var primitives)) continue;
                foreach (var primitive in primitives.EnumerateArray())
                {
                    if (!primitive.TryGetProperty("attributes", out var attributes)
                        || !attributes.TryGetProperty("POSITION", out var accessor))
                        continue;
                    var positions = Floats(accessor.GetInt32(), 3);
                    if (positions is null) continue;
                    var vertexCount = positions.Length / 3;
                    var normalData = attributes.TryGetProperty("NORMAL", out var n) ? Floats(n.GetInt32(), 3) : null;
                    var uvData = attributes.TryGetProperty("TEXCOORD_0", out var t) ? Floats(t.GetInt32(), 2) : null;
                    // Each vertex takes three Vector4 entries, so the entry count divided by three
                    // is the index of this primitive's first vertex. For example, after 40
                    // vertices there are 120 entries, and this primitive starts at vertex 40.
                    var first = (uint)(vertices.Count / 3);
                    for (var i = 0; i < vertexCount; i++)
                    {
                        // A w of 1 lets the node's translation move the position.
                        var local = transform * new Vector4(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2], 1);
                        var p = new Vector3(local.X, local.Y, local.Z);
                        var normal = Vector3.UnitY;
                        if (normalData is not null)
                        {
                            // A w of 0 keeps translation off the normal. Scale can still change
                            // its length, which is why it is normalised next.
                            var nrm = transform * new Vector4(normalData[i * 3], normalData[i * 3 + 1], normalData[i * 3 + 2], 0);
                            normal = Vector3.Normalize(new Vector3(nrm.X, nrm.Y, nrm.Z));
                        }
                        var uv = uvData is not null ? new Vector2(uvData[i * 2], uvData[i * 2 + 1]) : Vector2.Zero;
                        // Layout per vertex: (position, 1), (normal, 0), (u, v, 0, 0). The order
                        // must match the vertex shader that reads this buffer.
                        vertices.Add(new Vector4(p, 1)); vertices.Add(new Vector4(normal, 0)); vertices.Add(new Vector4(uv.X, uv.Y, 0, 0));
                        min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                    }
                    var indexData = primitive.TryGetProperty("indices", out var ia)
                        ? IndexList(ia.GetInt32()) : null;
                    // Without an index accessor, the vertices are used in order, so 6 vertices
                    // give indices 0 to 5.
                    var triangle = indexData ?? Enumerable.Range(0, vertexCount).Select(k => (uint)k).ToArray();
                    // Each primitive is a stretch of the one index
                    // buffer; its material travels with it (-1 where none
                    // is given) so its pictures can be found below.
                    parts.Add((indices.Count, triangle.Length,
                        primitive.TryGetProperty("material", out var pm) ? pm.GetInt32() : -1));
                    // The primitive's own indices start at zero, so they are shifted by its first
                    // vertex. Because of this, Draw passes a base vertex of 0.
                    indices.AddRange(triangle.Select(k => k + first));
                }
            }
            // A file with no usable primitive is rejected. The finally block still disposes the
            // JSON.
            if (vertices.Count == 0 || indices.Count == 0)
                throw new InvalidDataException("no triangles");

            // The stride is 16 because each element is one Vector4. Vertex i is stored in elements
            // 3i, 3i+1 and 3i+2.
            var (vb, srv) = gpu.StructuredBuffer(vertices.ToArray(), 16);
            var ib = gpu.Device.CreateBuffer(indices.ToArray(),
                new BufferDescription((uint)(indices.Count * 4), BindFlags.IndexBuffer, ResourceUsage.Immutable));
            var modelParts = parts.Select(p => new Part(p.Offset, p.Count,
                TextureFor(p.Material), TextureFor(p.Material, normals: true))).ToList();
            var extent = max - min;
            // Height is the largest extent on any axis. For example, an extent of (2, 5, 3) gives
            // 5.
            return new LiveModel(vb, srv, ib, modelParts, (min + max) / 2,
                MathF.Max(extent.Y, MathF.Max(extent.X, extent.Z)), indices.Count,
                made);
        }
        finally { json.Dispose(); }

        #region glb reading

        // Accessors point into the binary chunk through bufferViews. The
        // component layouts read are floats (positions, normals, texture
        // coordinates) and unsigned bytes, shorts and ints (indices).

        int Int32At(int at) => BitConverter.ToInt32(data, at);

        // A buffer view's slice of the binary chunk and its stride.
        (ArraySegment<byte> Bytes, int Stride)? View(int index)
        {
            // A view is refused when its index is out of range or its slice runs past the binary
            // chunk.
            if (index < 0 || index >= views.GetArrayLength()) return null;
            var view = views[index];
            var offset = IntProperty(view, "byteOffset");
            var length = IntProperty(view, "byteLength");
            if (offset < 0 || length < 0 || (long)offset + length > bin.Count) return null;
            return (bin.Slice(offset, length), IntProperty(view, "byteStride"));
        }

        // An accessor's values, `width` floats per element.
        float[]? Floats(int index, int width)
        {
            if (index < 0 || index >= accessors.GetArrayLength()) return null;
            var acc = accessors[index];
            if (IntProperty(acc, "componentType") != 5126) return null;       // FLOAT
            // A missing bufferView becomes -1, which View rejects.
            if (View(IntProperty(acc, "bufferView", -1)) is not var (bytes, stride)) return null;
            var count = IntProperty(acc, "count");
            var start = IntProperty(acc, "byteOffset");
            // A stride of 0 (absent) means the elements are packed tightly, so three floats take
            // 12 bytes.
            var step = stride > 0 ? stride : width * 4;
            if (count < 0 || start < 0) return null;
            // The last element must fit inside the view, and the sum is done in long arithmetic.
            // For example, count 10, stride 32 and width 3 need start + 9*32 + 12 = start + 300
            // bytes.
            if (count > 0 && start + (long)(count - 1) * step + width * 4L > bytes.Count) return null;
            var result = new float[count * width];
            for (var i = 0; i < count; i++)
                for (var c = 0; c < width; c++)
                {
                    var at = start + i * step + c * 4;
                    if (at + 4 <= bytes.Count)
                        result[i * width + c] = BitConverter.ToSingle(bytes.Array!, bytes.Offset + at);
                }
            return result;
        }

        // An accessor's indices — shorts, ints or bytes.
        uint[]? IndexList(int index)
        {
            if (index < 0 || index >= accessors.GetArrayLength()) return null;
            var acc = accessors[index];
            if (View(IntProperty(acc, "bufferView", -1)) is not var (bytes, _)) return null;
            var count = IntProperty(acc, "count");
            var start = IntProperty(acc, "byteOffset");
            var type = IntProperty(acc, "componentType");                      // 5121 byte, 5123 short, 5125 int
            // Index width in bytes: 5125 gives 4, 5123 gives 2, and any other type gives 1.
            var size = type switch { 5125 => 4, 5123 => 2, _ => 1 };
            // Long arithmetic keeps a large count from wrapping round this bounds check.
            if (count < 0 || start < 0 || start + (long)count * size > bytes.Count) return null;
            var result = new uint[count];
            for (var i = 0; i < count; i++)
                result[i] = type switch
                {
                    5125 => BitConverter.ToUInt32(bytes.Array!, bytes.Offset + start + i * 4),
                    5123 => BitConverter.ToUInt16(bytes.Array!, bytes.Offset + start + i * 2),
                    _ => bytes.Array![bytes.Offset + start + i],
                };
            return result;
        }

        // The picture a material points at — its base colour, or its
        // normal map when `normals` is set — decoded once per model
        // however many parts point at it. A break anywhere along the
        // chain, or a picture that can't be decoded, gives `null`.
        ID3D11ShaderResourceView? TextureFor(int material, bool normals = false)
        {
            if (materials.ValueKind != JsonValueKind.Array ||
                material < 0 || material >= materials.GetArrayLength()) return null;
            var slot = materials[material];
            JsonElement x;
            if (normals)
            {
                if (!slot.TryGetProperty("normalTexture", out x)) return null;
            }
            else if (!slot.TryGetProperty("pbrMetallicRoughness", out var pbr)
                     || !pbr.TryGetProperty("baseColorTexture", out x))
                return null;
            var tex = IntProperty(x, "index", -1);
            if (textureList.ValueKind != JsonValueKind.Array
                || tex < 0 || tex >= textureList.GetArrayLength()) return null;
            var image = IntProperty(textureList[tex], "source", -1);
            if (images.ValueKind != JsonValueKind.Array
                || image < 0 || image >= images.GetArrayLength()) return null;
            // Materials that share an image get the same view, so each image is decoded and
            // disposed only once.
            if (loaded.TryGetValue(image, out var known)) return known.View;
            if (View(IntProperty(images[image], "bufferView", -1)) is not var (bytes, _)) return null;
            try
            {
                var texture = LiveTexture.FromBytes(gpu, bytes.ToArray());
                loaded[image] = texture;
                // Every decoded picture is recorded here so that the model's Dispose releases it.
                made.Add(texture);
                return texture.View;
            }
            catch (Exception ex)
            {
                // A picture that fails to decode is logged and skipped. At draw time the part then
                // falls back to the white or flat default.
                Log.Warn($"live wallpaper: {Path.GetFileName(path)}'s picture {image}: {ex.Message}");
                return null;
            }
        }

        #endregion
    }

    public void Dispose()
    {
        foreach (var texture in textures)
            texture.Dispose();
        // The view is released before the buffer it refers to.
        Vertices.Dispose();
        VertexBuffer.Dispose();
        Indices.Dispose();
    }

    /// <summary>
    /// A missing or non-integer property gives the fallback. With the default of 0, an absent
    /// byteOffset or byteStride reads as 0.
    /// </summary>
    internal static int IntProperty(JsonElement e, string name, int fallback = 0)
        => e.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : fallback;
}
