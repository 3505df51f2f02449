/*
 * Turns a FoxGraphFileIndex into graph nodes, edges and diagnostics in ordered passes that share
 * two lookup dictionaries and an edge-key set. First, every indexed file becomes a node. Next,
 * each plain .txt note under the vault root is read and parsed, and its links become edges to
 * resolved nodes or to placeholder "missing" nodes created on demand. Then notes that reference
 * the same image are paired with inferred SharedImage edges, within fixed caps. Last, the finished
 * edge list is scanned to count orphan images and unreferenced notes.
 */
namespace FoxNotes.Services.Graph;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Construye el grafo desde FoxGraphFileIndex sin conocer bóvedas ni UI.</summary>
public class FoxGraphRelationshipBuilder : IFoxGraphRelationshipBuilder
{
    /// <summary>
    /// An image referenced by more than 50 distinct notes gets no pair edges. At exactly 50 notes
    /// it yields 50·49 = 2450 directed edges.
    /// </summary>
    private const int MaxSharedImageUsersForPairEdges = 50;
    /// <summary>
    /// Caps SharedImage edges across all images combined, checked before each pair is added.
    /// </summary>
    private const int MaxSharedImageEdges = 5000;

    public async Task<FoxGraphRelationshipSet> BuildRelationshipsAsync(string vaultFolderPath, FoxGraphFileIndex fileIndex, CancellationToken cancellationToken = default)
    {
        var result = new FoxGraphRelationshipSet();
        var diag = result.Diagnostics;
        
        // Both maps are case-insensitive, so "Plan.txt" and "plan.txt" resolve to the same node.
        var nodesByNodeId = new Dictionary<string, FoxGraphNode>(StringComparer.OrdinalIgnoreCase);
        var nodesByFileName = new Dictionary<string, FoxGraphNode>(StringComparer.OrdinalIgnoreCase);

        var rootPath = Path.GetFullPath(vaultFolderPath);

        foreach (var file in fileIndex.Files)
        {
            string nodeKind;
            string nodePrefix;

            switch (file.FileKind)
            {
                case "PlainTextNote":
                    nodeKind = "Note";
                    nodePrefix = "note:";
                    diag.NoteCount++;
                    break;
                case "EncryptedNote":
                    nodeKind = "EncryptedNote";
                    nodePrefix = "encrypted-note:";
                    diag.EncryptedNoteCount++;
                    // Encrypted notes count as skipped because only PlainTextNote files are read
                    // in the scan pass.
                    diag.EncryptedNotesSkipped++;
                    break;
                case "PlainImage":
                    nodeKind = "Image";
                    nodePrefix = "image:";
                    diag.ImageCount++;
                    break;
                case "EncryptedImage":
                    nodeKind = "EncryptedImage";
                    nodePrefix = "encrypted-image:";
                    diag.ImageCount++;
                    break;
                default:
                    nodeKind = "Unknown";
                    nodePrefix = "unknown:";
                    diag.UnknownKindSkipped++;
                    diag.Warnings.Add($"FileKind desconocido '{file.FileKind}' en nodo '{file.FileName}'.");
                    break;
            }

            var nodeId = nodePrefix + file.ItemId;
            var node = new FoxGraphNode
            {
                NodeId = nodeId,
                ItemId = file.ItemId,
                FileName = file.FileName,
                Kind = nodeKind,
                Status = file.Status,
                CurrentHash = file.CurrentHash,
                CurrentRevision = file.CurrentRevision,
                SizeBytes = file.SizeBytes,
                LastWriteTimeUtc = file.LastWriteTimeUtc,
                Visual = FoxGraphStyleParser.Parse("", file.ItemId, diag.Warnings)
            };

            // When two files share a name, the first one indexed wins. Later duplicates still go
            // into Nodes, but links never resolve to them.
            if (nodeKind != "Unknown" && !nodesByFileName.ContainsKey(file.FileName))
            {
                nodesByFileName[file.FileName] = node;
            }
            // A repeated NodeId keeps its first node in the map, although every node is still
            // appended to result.Nodes.
            if (!nodesByNodeId.ContainsKey(nodeId))
            {
                nodesByNodeId[nodeId] = node;
            }

            result.Nodes.Add(node);
        }

        var edgeKeySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var imageUsage = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Escaneo de notas de texto plano
        foreach (var file in fileIndex.Files)
        {
            // Both the .txt extension and the PlainTextNote kind are required before a file's
            // content is read.
            if (!file.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)) continue;
            if (file.FileKind != "PlainTextNote") continue;

            var absPath = file.AbsolutePath;
            try
            {
                absPath = Path.GetFullPath(absPath);
            }
            catch
            {
                diag.Warnings.Add($"Ruta inválida al leer '{file.FileName}'.");
                continue;
            }

            // A file outside the vault root yields a relative path starting with "..", or a rooted
            // path when it sits on another drive. Either case is refused.
            var rel = Path.GetRelativePath(rootPath, absPath);
            if (rel.StartsWith("..") || Path.IsPathRooted(rel))
            {
                diag.Warnings.Add($"Path traversal bloqueado al leer '{file.FileName}'.");
                continue;
            }

            if (!File.Exists(absPath))
            {
                diag.Warnings.Add($"Archivo .txt no encontrado en disco: '{file.FileName}'.");
                continue;
            }

            // Cancellation is checked once per file. The exception filter below lets
            // OperationCanceledException escape instead of becoming a warning.
            cancellationToken.ThrowIfCancellationRequested();

            string content;
            try 
            {
                content = await File.ReadAllTextAsync(absPath, Encoding.UTF8, cancellationToken);
            } 
            catch (Exception ex) when (ex is not OperationCanceledException)
            { 
                diag.Warnings.Add($"No se pudo leer '{file.FileName}': {ex.Message}"); 
                continue; 
            }

            var parsedRefs = FoxGraphReferenceParser.Parse(content);

            // Resolves the source by file name and then by NodeId. A note whose name duplicates an
            // earlier file therefore has its links attributed to that first node.
            if (!nodesByFileName.TryGetValue(file.FileName, out var sourceNode) || !nodesByNodeId.TryGetValue(sourceNode.NodeId, out var actualSourceNode))
            {
                continue;
            }
            sourceNode = actualSourceNode;

            if (!string.IsNullOrWhiteSpace(parsedRefs.RawGraphStyle))
            {
                sourceNode.Visual = FoxGraphStyleParser.Parse(parsedRefs.RawGraphStyle, file.ItemId, diag.Warnings);
            }

            foreach (var link in parsedRefs.WikiLinks)
            {
                // Tries the name as written, then with ".txt", then with ".fox". For "[[Plan]]"
                // these are "Plan", "Plan.txt" and "Plan.fox".
                var candidates = new[] { link.TargetFileName, link.TargetFileName + ".txt", link.TargetFileName + ".fox" };
                FoxGraphNode? targetNode = null;
                
                foreach (var candidate in candidates)
                {
                    // A MissingNote placeholder registered under a candidate name never counts as
                    // a resolved target.
                    if (nodesByFileName.TryGetValue(candidate, out var t) && t.Kind != "MissingNote") 
                    { 
                        targetNode = t; 
                        break; 
                    }
                }

                if (targetNode != null)
                {
                    AddEdge(result, edgeKeySet, diag, sourceNode.NodeId, targetNode.NodeId, "WikiLink", link.RawReference, false, "", "");
                }
                else
                {
                    // Normalizes the placeholder name to end in ".txt", so "[[Plan]]" and
                    // "[[Plan.txt]]" share the node "missing-note:Plan.txt".
                    var targetFileNameNormalized = link.TargetFileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? candidates[0] : candidates[1]; // Usa la versión .txt
                    var missingNodeId = $"missing-note:{targetFileNameNormalized}";
                    if (!nodesByNodeId.ContainsKey(missingNodeId))
                    {
                        var missingNode = new FoxGraphNode 
                        { 
                            NodeId = missingNodeId, 
                            FileName = targetFileNameNormalized, 
                            Kind = "MissingNote", 
                            Status = "Missing" 
                        };
                        nodesByNodeId[missingNodeId] = missingNode;
                        nodesByFileName[targetFileNameNormalized] = missingNode;
                        result.Nodes.Add(missingNode);
                    }
                    AddEdge(result, edgeKeySet, diag, sourceNode.NodeId, missingNodeId, "MissingNoteReference", link.RawReference, false, "", "");
                    // The counter grows for every unresolved link occurrence, even when AddEdge
                    // discards the edge as a duplicate.
                    diag.BrokenWikiLinks++;
                }
            }

            foreach (var imgRef in parsedRefs.ImageReferences)
            {
                var imgTarget = imgRef.TargetFileName;
                // Images resolve only by exact file name, with no extension candidates.
                if (nodesByFileName.TryGetValue(imgTarget, out var imgNode) && imgNode.Kind != "MissingImage")
                {
                    AddEdge(result, edgeKeySet, diag, sourceNode.NodeId, imgNode.NodeId, "ImageReference", imgRef.RawReference, false, "", "");
                    // Records one ItemId per reference occurrence. Repeats are collapsed by
                    // Distinct in the inference pass.
                    if (!imageUsage.ContainsKey(imgTarget)) imageUsage[imgTarget] = new List<string>();
                    imageUsage[imgTarget].Add(sourceNode.ItemId);
                }
                else
                {
                    var missingImgNodeId = $"missing-image:{imgTarget}";
                    if (!nodesByNodeId.ContainsKey(missingImgNodeId))
                    {
                        var missingNode = new FoxGraphNode 
                        { 
                            NodeId = missingImgNodeId, 
                            FileName = imgTarget, 
                            Kind = "MissingImage", 
                            Status = "Missing" 
                        };
                        nodesByNodeId[missingImgNodeId] = missingNode;
                        nodesByFileName[imgTarget] = missingNode;
                        result.Nodes.Add(missingNode);
                    }
                    AddEdge(result, edgeKeySet, diag, sourceNode.NodeId, missingImgNodeId, "MissingImageReference", imgRef.RawReference, false, "", "");
                    diag.BrokenImageReferences++;
                }
            }
        }

        var sharedEdgesCount = 0;
        var hasHitGlobalLimit = false;
        
        foreach (var usage in imageUsage)
        {
            if (hasHitGlobalLimit) break;
            
            // Fewer than two distinct notes means there is no pair to link.
            var noteUsers = usage.Value.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (noteUsers.Count < 2) continue;
            
            if (noteUsers.Count > MaxSharedImageUsersForPairEdges)
            {
                diag.Warnings.Add($"Imagen '{usage.Key}' usada por {noteUsers.Count} notas. Se omiten edges inferidos para evitar explosión combinatoria.");
                continue;
            }

            // The image node supplies the ItemId and FileName stored in each inferred edge.
            if (!nodesByFileName.TryGetValue(usage.Key, out var imgNode)) continue;

            for (int i = 0; i < noteUsers.Count; i++)
            {
                if (hasHitGlobalLimit) break;
                
                for (int j = i + 1; j < noteUsers.Count; j++)
                {
                    // Each pair adds two edges, so the count rises by two. It also rises even when
                    // AddEdge drops a duplicate.
                    if (sharedEdgesCount >= MaxSharedImageEdges) 
                    {
                        diag.Warnings.Add($"Límite de {MaxSharedImageEdges} edges compartidos alcanzado. Se detiene la inferencia.");
                        hasHitGlobalLimit = true;
                        break;
                    }

                    // Note ids are rebuilt from ItemIds using the "note:" prefix assigned in the
                    // first pass.
                    var sourceNodeId = $"note:{noteUsers[i]}";
                    var targetNodeId = $"note:{noteUsers[j]}";

                    if (nodesByNodeId.ContainsKey(sourceNodeId) && nodesByNodeId.ContainsKey(targetNodeId))
                    {
                        // A SharedImage relation is stored in both directions. The image's ItemId
                        // and FileName enter the edge key, so two notes sharing two images get
                        // four edges.
                        AddEdge(result, edgeKeySet, diag, sourceNodeId, targetNodeId, "SharedImage", "", true, imgNode.ItemId, imgNode.FileName);
                        sharedEdgesCount++;
                        diag.SharedImageRelations++;
                        
                        AddEdge(result, edgeKeySet, diag, targetNodeId, sourceNodeId, "SharedImage", "", true, imgNode.ItemId, imgNode.FileName);
                        sharedEdgesCount++;
                        diag.SharedImageRelations++;
                    }
                }
            }
        }

        // Only real image nodes can be orphans. Targets of MissingImageReference edges are
        // MissingImage placeholders and never match the kinds checked below.
        var referencedImageNodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var edge in result.Edges)
        {
            if (edge.Kind == "ImageReference" || edge.Kind == "MissingImageReference")
            {
                referencedImageNodeIds.Add(edge.TargetNodeId);
            }
        }

        foreach (var node in result.Nodes)
        {
            if (node.Kind == "Image" || node.Kind == "EncryptedImage")
            {
                if (!referencedImageNodeIds.Contains(node.NodeId))
                {
                    diag.OrphanImages++;
                }
            }
            if (node.Kind == "Note" || node.Kind == "EncryptedNote")
            {
                // An incoming WikiLink or SharedImage edge counts as a reference. The scan covers
                // every edge for each note, so cost grows with notes × edges.
                var hasIncomingWikilink = result.Edges.Any(e => e.TargetNodeId == node.NodeId && (e.Kind == "WikiLink" || e.Kind == "SharedImage"));
                if (!hasIncomingWikilink)
                {
                    diag.UnreferencedNotes++;
                }
            }
        }

        // Totals are taken after placeholders and inferred edges exist. Index warnings are
        // appended after the builder's own warnings.
        diag.NodeCount = result.Nodes.Count;
        diag.EdgeCount = result.Edges.Count;
        diag.Warnings.AddRange(fileIndex.Warnings);

        return result;
    }

    /// <summary>
    /// Skips an edge whose source, target, kind and via fields all match an existing one. Two
    /// identical links in one note therefore produce a single edge.
    /// </summary>
    private static void AddEdge(FoxGraphRelationshipSet set, HashSet<string> edgeKeySet, FoxGraphDiagnostics diag, string source, string target, string kind, string rawRef, bool isInferred, string viaItemId, string viaFileName)
    {
        var key = $"{source}|{target}|{kind}|{viaItemId}|{viaFileName}";
        if (!edgeKeySet.Add(key)) return;

        var edgeId = ComputeDeterministicEdgeId(key);
        set.Edges.Add(new FoxGraphEdge
        {
            EdgeId = edgeId,
            SourceNodeId = source,
            TargetNodeId = target,
            Kind = kind,
            RawReference = rawRef,
            IsInferred = isInferred,
            InferredViaItemId = viaItemId,
            InferredViaFileName = viaFileName
        });
    }

    /// <summary>
    /// Hashes the edge key with SHA-256 and keeps the first 16 hex characters, lowercased with an
    /// "edge:" prefix. The same key always produces the same id across runs.
    /// </summary>
    private static string ComputeDeterministicEdgeId(string key)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(key);
        var hash = sha256.ComputeHash(bytes);
        return "edge:" + Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }
}
