/*
 * Stores an undirected graph of nodes joined by door edges in compressed adjacency form and, on
 * each Compute, gives nodes a depth from the camera node and lists the open edges that run from
 * depth limit to limit + 1. The depth and queue buffers are allocated once and overwritten by
 * every call, so Depth, CloseCount and Closed describe only the latest Compute.
 */
using System;

namespace ForgePerformance.LoadShedding;

internal sealed class DoorDepthGraph
{
    internal readonly int NodeCount;
    internal readonly int EdgeCount;
    private readonly int[] _edgeA;
    private readonly int[] _edgeB;
    /// <summary>
    /// Slots from _adjacencyStart[n] up to _adjacencyStart[n + 1] in _adjacency hold the edges
    /// touching node n, and each edge appears once for each endpoint.
    /// </summary>
    private readonly int[] _adjacencyStart;
    private readonly int[] _adjacency;
    private readonly int[] _depth;
    private readonly int[] _queue;
    /// <summary>
    /// Each edge is added at most once per call, so EdgeCount entries are enough.
    /// </summary>
    private readonly int[] _close;

    internal DoorDepthGraph(int nodeCount, int[] edgeA, int[] edgeB)
    {
        if (edgeA == null)
            throw new ArgumentNullException(nameof(edgeA));
        if (edgeB == null)
            throw new ArgumentNullException(nameof(edgeB));
        if (nodeCount < 0 || edgeA.Length != edgeB.Length)
            throw new ArgumentException("Edge arrays differ in length.");

        NodeCount = nodeCount;
        EdgeCount = edgeA.Length;
        _edgeA = edgeA;
        _edgeB = edgeB;
        _adjacencyStart = new int[nodeCount + 1];
        for (int edge = 0; edge < EdgeCount; edge++)
        {
            if ((uint)edgeA[edge] >= (uint)nodeCount || (uint)edgeB[edge] >= (uint)nodeCount)
                throw new ArgumentOutOfRangeException(nameof(edgeA), $"Edge {edge} names a node outside the graph.");
            // Degrees are counted one slot ahead so that the prefix sum turns them into start
            // offsets: for three nodes with edges 0-1 and 1-2, the counts 0,1,2,1 become 0,1,3,4.
            _adjacencyStart[edgeA[edge] + 1]++;
            _adjacencyStart[edgeB[edge] + 1]++;
        }
        for (int node = 0; node < nodeCount; node++)
            _adjacencyStart[node + 1] += _adjacencyStart[node];
        _adjacency = new int[EdgeCount * 2];
        var filled = new int[nodeCount];
        for (int edge = 0; edge < EdgeCount; edge++)
        {
            // filled counts the slots each node has used so far; a self-loop takes two slots of
            // the same node.
            _adjacency[_adjacencyStart[edgeA[edge]] + filled[edgeA[edge]]++] = edge;
            _adjacency[_adjacencyStart[edgeB[edge]] + filled[edgeB[edge]]++] = edge;
        }
        _depth = new int[nodeCount];
        _queue = new int[nodeCount];
        _close = new int[EdgeCount];
    }

    internal int CloseCount { get; private set; }

    internal int Closed(int index) => _close[index];

    internal int Depth(int node) => _depth[node];

    internal void Compute(int camera, bool[] open, bool[] window, int limit)
    {
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(window);
        if (open.Length < EdgeCount || window.Length < EdgeCount)
            throw new ArgumentException("Edge state arrays are too short.");
        if (limit < 1)
            throw new ArgumentOutOfRangeException(nameof(limit));

        CloseCount = 0;
        // -1 marks a node not reached; a camera outside the graph leaves every depth at -1 and no
        // edges closed.
        Array.Fill(_depth, -1);
        if ((uint)camera >= (uint)NodeCount)
            return;

        int start = 0;
        int end = 0;
        _depth[camera] = 0;
        _queue[end++] = camera;
        while (start < end)
        {
            int node = _queue[start++];
            for (int slot = _adjacencyStart[node]; slot < _adjacencyStart[node + 1]; slot++)
            {
                int edge = _adjacency[slot];
                // Phase one crosses only open edges that are not windows, so the camera's whole
                // region gets depth zero.
                if (!open[edge] || window[edge])
                    continue;
                int peer = _edgeA[edge] == node ? _edgeB[edge] : _edgeA[edge];
                if (_depth[peer] < 0)
                {
                    _depth[peer] = 0;
                    _queue[end++] = peer;
                }
            }
        }

        // The queue now holds every depth-zero node, and phase two stores the nodes it reaches
        // across one open window edge after them, each at depth one.
        int boundaryCount = end;
        start = end = 0;
        for (int index = 0; index < boundaryCount; index++)
        {
            int node = _queue[index];
            for (int slot = _adjacencyStart[node]; slot < _adjacencyStart[node + 1]; slot++)
            {
                int edge = _adjacency[slot];
                if (!open[edge] || !window[edge])
                    continue;
                int peer = _edgeA[edge] == node ? _edgeB[edge] : _edgeA[edge];
                if (_depth[peer] < 0)
                {
                    _depth[peer] = 1;
                    _queue[boundaryCount + end++] = peer;
                }
            }
        }

        start = boundaryCount;
        end += boundaryCount;
        while (start < end)
        {
            int node = _queue[start++];
            int next = _depth[node] + 1;
            // A node already at limit + 1 is not expanded, so depths never exceed limit + 1; with
            // limit 1, depth-one nodes give depth two and stop.
            if (next > limit + 1)
                continue;
            for (int slot = _adjacencyStart[node]; slot < _adjacencyStart[node + 1]; slot++)
            {
                int edge = _adjacency[slot];
                // From here any open edge, window or not, adds one to the depth.
                if (!open[edge])
                    continue;
                int peer = _edgeA[edge] == node ? _edgeB[edge] : _edgeA[edge];
                if (_depth[peer] < 0)
                {
                    _depth[peer] = next;
                    _queue[end++] = peer;
                }
            }
        }

        for (int edge = 0; edge < EdgeCount; edge++)
        {
            if (!open[edge])
                continue;
            int depthA = _depth[_edgeA[edge]];
            int depthB = _depth[_edgeB[edge]];
            // Unreached nodes hold -1, and since limit is at least 1 they never match this test.
            if ((depthA == limit && depthB == limit + 1) || (depthB == limit && depthA == limit + 1))
                _close[CloseCount++] = edge;
        }
    }
}
