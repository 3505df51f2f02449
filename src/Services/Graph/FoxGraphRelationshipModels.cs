/*
 * Holds the relationship builder's output: the nodes including missing-target placeholders, the
 * deduplicated edges, and the run's diagnostics.
 */
namespace FoxNotes.Services.Graph;

using System.Collections.Generic;

/// <summary>Resultado del constructor de relaciones.</summary>
public sealed class FoxGraphRelationshipSet
{
    public List<FoxGraphNode> Nodes { get; set; } = new();
    public List<FoxGraphEdge> Edges { get; set; } = new();
    public FoxGraphDiagnostics Diagnostics { get; set; } = new();
}
