namespace FoxNotes.Services.Graph;

using System;
using System.Collections.Generic;

/// <summary>Nodo del mapa de bóveda: una nota, una imagen o un destino que falta.</summary>
public sealed class FoxGraphNode
{
    /// <summary>
    /// Kind prefix plus ItemId, e.g. "note:" + ItemId. Missing targets use "missing-note:" or
    /// "missing-image:" plus the file name.
    /// </summary>
    public string NodeId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// One of Note, EncryptedNote, Image, EncryptedImage, Unknown, MissingNote or MissingImage.
    /// </summary>
    public string Kind { get; set; } = "";
    public string Status { get; set; } = "";
    public string CurrentHash { get; set; } = "";
    public int CurrentRevision { get; set; }
    public long SizeBytes { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    public FoxGraphNodeVisual Visual { get; set; } = new();
}

/// <summary>Relación entre dos nodos (enlace wiki, imagen o imagen compartida).</summary>
public sealed class FoxGraphEdge
{
    public string EdgeId { get; set; } = "";
    public string SourceNodeId { get; set; } = "";
    public string TargetNodeId { get; set; } = "";
    /// <summary>
    /// One of WikiLink, ImageReference, MissingNoteReference, MissingImageReference or SharedImage.
    /// </summary>
    public string Kind { get; set; } = "";
    public string RawReference { get; set; } = "";
    /// <summary>
    /// True only for SharedImage edges. The InferredVia fields then name the shared image.
    /// </summary>
    public bool IsInferred { get; set; }
    public string InferredViaItemId { get; set; } = "";
    public string InferredViaFileName { get; set; } = "";
}

/// <summary>Estilo visual de un nodo, leído de la directiva <c>[[graph-style|...]]</c>.</summary>
public sealed class FoxGraphNodeVisual
{
    public string Shape { get; set; } = "rectangle";
    /// <summary>
    /// Defaults to the first palette entry.
    /// </summary>
    public string Color { get; set; } = FoxGraphDefaults.DefaultPalette[0];
    public string? LabelOverride { get; set; }
    public string? Icon { get; set; }
    public bool IsPinned { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
}

/// <summary>Contadores y avisos de una construcción del grafo.</summary>
public sealed class FoxGraphDiagnostics
{
    public int NoteCount { get; set; }
    public int EncryptedNoteCount { get; set; }
    public int EncryptedNotesSkipped { get; set; }
    public int ImageCount { get; set; }
    public int UnknownKindSkipped { get; set; }
    public int BrokenWikiLinks { get; set; }
    public int BrokenImageReferences { get; set; }
    public int SharedImageRelations { get; set; }
    public int OrphanImages { get; set; }
    public int UnreferencedNotes { get; set; }
    public int NodeCount { get; set; }
    public int EdgeCount { get; set; }
    public List<string> Warnings { get; set; } = new();
}

/// <summary>Índice de los archivos de primer nivel de una bóveda (notas e imágenes).</summary>
public sealed class FoxGraphFileIndex
{
    public List<FoxGraphFileEntry> Files { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>Un archivo del índice, con los datos que el manifiesto guarda de él.</summary>
public sealed class FoxGraphFileEntry
{
    public string ItemId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Extension { get; set; } = "";
    public string AbsolutePath { get; set; } = "";
    /// <summary>
    /// ManifestFileKind name as text. The relationship builder matches these exact strings.
    /// </summary>
    public string FileKind { get; set; } = "";
    /// <summary>
    /// "Alien" for files with no live manifest entry.
    /// </summary>
    public string Status { get; set; } = "";
    public string CurrentHash { get; set; } = "";
    public int CurrentRevision { get; set; }
    public long SizeBytes { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
}

/// <summary>Grafo ya construido de una bóveda, listo para el renderizador.</summary>
public sealed class FoxGraphCache
{
    public List<FoxGraphNode> Nodes { get; set; } = new();
    public List<FoxGraphEdge> Edges { get; set; } = new();
}

/// <summary>Paleta de colores por defecto de los nodos (#RRGGBB).</summary>
public static class FoxGraphDefaults
{
    /// <summary>
    /// Index 0 is the default node color.
    /// </summary>
    public static readonly string[] DefaultPalette =
    [
        "#457B9D", "#2A9D8F", "#E9C46A", "#F4A261", "#E63946", "#9D4EDD", "#43AA8B", "#F28482"
    ];
}

public interface IFoxGraphRelationshipBuilder
{
    Task<FoxGraphRelationshipSet> BuildRelationshipsAsync(string vaultFolderPath, FoxGraphFileIndex fileIndex, CancellationToken cancellationToken = default);
}
