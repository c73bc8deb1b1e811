/*
 * Batches textured, tinted screen-space rectangles into CPU vertex and index arrays, then draws
 * them on the GPU. Calls must run as Begin, then any number of AddQuad, then Flush. Begin sets a
 * pixel-space projection and device states. AddQuad appends four vertices and six indices,
 * grouping consecutive quads that share a texture into one draw command. Flush uploads the arrays
 * once and issues one indexed draw per command, then clears the batch. Buffers and arrays grow to
 * powers of two and are kept for later batches.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TheGame.Protocol
{
    internal sealed class TileMeshBatch : IDisposable
    {
        private const int InitialTileCapacity = 1024;

        private readonly GraphicsDevice _graphicsDevice;
        private readonly BasicEffect _effect;

        /// <summary>
        /// The GPU buffers and their CPU mirror arrays are always resized together, so each array's
        /// length equals its buffer's capacity.
        /// </summary>
        private DynamicVertexBuffer _vertexBuffer;
        private DynamicIndexBuffer _indexBuffer;
        private VertexPositionColorTexture[] _vertexData = Array.Empty<VertexPositionColorTexture>();
        private int[] _indexData = Array.Empty<int>();
        private int _vertexCapacity;
        private int _indexCapacity;
        private int _vertexCount;
        private int _indexCount;
        /// <summary>
        /// A new entry starts whenever the texture changes, so the sequence A, B, A gives three
        /// commands rather than two.
        /// </summary>
        private readonly List<DrawCommand> _commands = new();
        private Texture2D _currentTexture;
        /// <summary>
        /// Set by Begin and cleared only by ResetState. While it is false, AddQuad and Flush do
        /// nothing.
        /// </summary>
        private bool _isBegun;

        /// <summary>
        /// The number of draw commands submitted by the most recent Flush, or zero if that Flush
        /// had nothing to draw.
        /// </summary>
        public int LastCommandCount { get; private set; }

        public TileMeshBatch(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
            // World and View are identity, so only Projection transforms vertices. Vertex colour
            // multiplies the sampled texture colour.
            _effect = new BasicEffect(_graphicsDevice)
            {
                TextureEnabled = true,
                VertexColorEnabled = true,
                World = Matrix.Identity,
                View = Matrix.Identity
            };
        }

        public void Begin(int viewportWidth, int viewportHeight)
        {
            // A second Begin before Flush returns early, so quads already queued and the old
            // projection are kept.
            if (_isBegun)
            {
                return;
            }

            _isBegun = true;
            // Top is 0 and bottom is viewportHeight, so y grows downward and (0,0) is the top-left
            // pixel. For an 800×600 viewport, x 0..800 maps to -1..1 and y 0 maps to +1. Quads sit
            // at z 0, inside the 0..1 depth range.
            _effect.Projection = Matrix.CreateOrthographicOffCenter(0, viewportWidth, viewportHeight, 0, 0f, 1f);
            _commands.Clear();
            _vertexCount = 0;
            _indexCount = 0;
            _currentTexture = null;

            // The first Begin preallocates 4096 vertices and 6144 indices, room for 1024 quads.
            // Both numbers are already powers of two, so NextCapacity keeps them as they are.
            if (_vertexData.Length == 0)
            {
                EnsureCapacity(4096, 6144);
            }

            // These states are not restored afterwards. Alpha blending with no depth test makes
            // submission order decide layering, no culling makes winding irrelevant, and point
            // clamp sampling avoids blending between texels.
            _graphicsDevice.BlendState = BlendState.AlphaBlend;
            _graphicsDevice.DepthStencilState = DepthStencilState.None;
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
            _graphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
        }

        public void AddQuad(Texture2D texture, Rectangle destination, Color color)
        {
            if (!_isBegun || texture == null)
            {
                return;
            }

            // The texture is compared by reference, so only the identical Texture2D object
            // continues the current command.
            if (_currentTexture != texture)
            {
                _commands.Add(new DrawCommand
                {
                    Texture = texture,
                    StartVertex = _vertexCount,
                    StartIndex = _indexCount,
                    VertexCount = 0,
                    IndexCount = 0
                });
                _currentTexture = texture;
            }

            int commandIndex = _commands.Count - 1;
            // This grows the batch before writing. Array.Resize keeps the vertices already queued,
            // so a resize mid-batch loses nothing.
            EnsureCapacity(_vertexCount + 4, _indexCount + 6);

            // Rectangle Right and Bottom are X+Width and Y+Height. For example, (10, 20, 32, 32)
            // spans x 10..42 and y 20..52, and UVs 0..1 map the whole texture onto it.
            int left = destination.Left;
            int top = destination.Top;
            int right = destination.Right;
            int bottom = destination.Bottom;

            // Triangle 1: 0, 1, 2
            // Triangle 2: 1, 3, 2
            int baseIndex = _vertexCount;
            _vertexData[_vertexCount++] = new VertexPositionColorTexture(
                new Vector3(left, top, 0f), color, new Vector2(0f, 0f));
            _vertexData[_vertexCount++] = new VertexPositionColorTexture(
                new Vector3(right, top, 0f), color, new Vector2(1f, 0f));
            _vertexData[_vertexCount++] = new VertexPositionColorTexture(
                new Vector3(left, bottom, 0f), color, new Vector2(0f, 1f));
            _vertexData[_vertexCount++] = new VertexPositionColorTexture(
                new Vector3(right, bottom, 0f), color, new Vector2(1f, 1f));

            // Indices are absolute positions in the shared vertex array, which is why Flush draws
            // with base vertex 0.
            _indexData[_indexCount++] = baseIndex;
            _indexData[_indexCount++] = baseIndex + 1;
            _indexData[_indexCount++] = baseIndex + 2;
            _indexData[_indexCount++] = baseIndex + 1;
            _indexData[_indexCount++] = baseIndex + 3;
            _indexData[_indexCount++] = baseIndex + 2;

            // DrawCommand is a struct, so the list indexer returns a copy. The changed copy has to
            // be stored back, or the counts would stay zero.
            DrawCommand command = _commands[commandIndex];
            command.VertexCount += 4;
            command.IndexCount += 6;
            _commands[commandIndex] = command;
        }

        public void Flush()
        {
            if (!_isBegun)
            {
                return;
            }

            // An empty batch skips the GPU upload but still ends the batch, so Begin is required
            // again.
            if (_vertexCount == 0 || _indexCount == 0 || _commands.Count == 0)
            {
                LastCommandCount = 0;
                ResetState();
                return;
            }

            // Discard lets the driver give the buffer fresh storage instead of waiting for earlier
            // draws that use the old contents.
            _vertexBuffer.SetData(_vertexData, 0, _vertexCount, SetDataOptions.Discard);
            _indexBuffer.SetData(_indexData, 0, _indexCount, SetDataOptions.Discard);
            _graphicsDevice.SetVertexBuffer(_vertexBuffer);
            _graphicsDevice.Indices = _indexBuffer;
            LastCommandCount = _commands.Count;

            foreach (DrawCommand command in _commands)
            {
                if (command.IndexCount == 0)
                {
                    continue;
                }

                _effect.Texture = command.Texture;
                foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // Primitive count is indices divided by three. Three quads give 18 indices and
                    // therefore 6 triangles.
                    _graphicsDevice.DrawIndexedPrimitives(
                        PrimitiveType.TriangleList,
                        0,
                        command.StartIndex,
                        command.IndexCount / 3);
                }
            }

            ResetState();
        }

        private void EnsureCapacity(int vertexCount, int indexCount)
        {
            // Growing disposes the old GPU buffer, whose contents are lost. That is harmless
            // because Flush uploads everything from the CPU arrays.
            if (_vertexBuffer == null || vertexCount > _vertexCapacity)
            {
                _vertexBuffer?.Dispose();
                _vertexCapacity = NextCapacity(vertexCount);
                _vertexBuffer = new DynamicVertexBuffer(
                    _graphicsDevice,
                    typeof(VertexPositionColorTexture),
                    _vertexCapacity,
                    BufferUsage.WriteOnly);
                Array.Resize(ref _vertexData, _vertexCapacity);
            }

            if (_indexBuffer == null || indexCount > _indexCapacity)
            {
                _indexBuffer?.Dispose();
                _indexCapacity = NextCapacity(indexCount);
                _indexBuffer = new DynamicIndexBuffer(
                    _graphicsDevice,
                    IndexElementSize.ThirtyTwoBits,
                    _indexCapacity,
                    BufferUsage.WriteOnly);
                Array.Resize(ref _indexData, _indexCapacity);
            }
        }

        /// <summary>
        /// Returns the smallest power of two that is at least required, and at least 1. For
        /// example, 4100 gives 8192 and 4096 stays 4096.
        /// </summary>
        private static int NextCapacity(int required)
        {
            int capacity = 1;
            while (capacity < required)
            {
                capacity <<= 1;
            }

            return capacity;
        }

        public void Dispose()
        {
            // The effect is disposed along with both buffers, so the instance cannot be used after
            // this call.
            _vertexBuffer?.Dispose();
            _indexBuffer?.Dispose();
            _effect?.Dispose();
        }

        private void ResetState()
        {
            // Unbinds the buffers from the device and empties the batch. Capacity and arrays stay
            // allocated for the next Begin.
            _graphicsDevice.SetVertexBuffer(null);
            _graphicsDevice.Indices = null;
            _commands.Clear();
            _vertexCount = 0;
            _indexCount = 0;
            _currentTexture = null;
            _isBegun = false;
        }

        /// <summary>
        /// One texture's contiguous run of indices. Flush draws IndexCount/3 triangles starting at
        /// StartIndex.
        /// </summary>
        private struct DrawCommand
        {
            public Texture2D Texture;
            public int StartVertex;
            public int StartIndex;
            public int VertexCount;
            public int IndexCount;
        }
    }
}
