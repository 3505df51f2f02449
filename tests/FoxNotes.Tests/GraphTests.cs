/*
 * Checks that FoxGraphCacheBuilder turns a note folder into nodes and edges for notes, images,
 * links and missing targets. It also checks that FoxGraph3DHtmlRenderer turns that cache into
 * HTML. Graph flattens a cache to sorted text, so a whole graph is compared as one string. The
 * main test also checks two things: a second build of an unchanged folder returns the same cache,
 * and editing a note yields a new one. The second test covers section links and self links.
 */
using FoxNotes.Services.Graph;
using FoxNotes.Services.Sync;

namespace FoxNotes.Tests;

public class GraphTests
{
    /// <summary>
    /// Byte content written to foto.png and suelta.png.
    /// </summary>
    private static readonly byte[] Png = Convert.FromHexString("89504E470D0A1A0A0000000D49484452000000010000000108060000001F15C4890000000D4944415478DA63F8CFC0F01F0005000201A2DD5C6A0000000049454E44AE426082");

    /// <summary>
    /// Maps each edge's node ids to file names through a NodeId dictionary, which throws on
    /// duplicate ids; nodes and edges are each sorted ordinally, so build order never changes the
    /// string.
    /// </summary>
    private static string Graph(FoxGraphCache cache)
    {
        var fileNames = cache.Nodes.ToDictionary(n => n.NodeId, n => n.FileName);
        var nodes = cache.Nodes.Select(n => $"{n.Kind} {n.FileName}").Order(StringComparer.Ordinal);
        var edges = cache.Edges.Select(e => $"{fileNames[e.SourceNodeId]} -{e.Kind}-> {fileNames[e.TargetNodeId]}").Order(StringComparer.Ordinal);
        return string.Join("\n", nodes.Concat(edges));
    }

    [Fact]
    public async Task VaultMapShowsNotesImagesAndLinksAndIsRebuiltWhenANoteChanges()
    {
        var folder = TestEnvironment.NewTempFolder("graph");
        // Inicio sets its graph style and links a note, an encrypted note, a note that does not
        // exist, and an image with an option.
        File.WriteAllText(Path.Combine(folder, "Inicio.txt"),
            "[[graph-style|color: rojo; shape: estrella; label: Portada]]\nVer [[Ideas]], [[Secreto]] y [[Falta]].\n[[Archivo:foto.png|centro]]");
        // Ideas names foto.png with the File: prefix and a space, and refers to perdida.png, which
        // is never written.
        File.WriteAllText(Path.Combine(folder, "Ideas.txt"), "== Ideas ==\n[[File: foto.png|left]]\n[[Archivo:perdida.png]]");
        // The FoxNotesCYP marker alone makes this an EncryptedNote; its [[Oculta]] produces no
        // node.
        File.WriteAllText(Path.Combine(folder, "Secreto.fox"), "FoxNotesCYP::[[Oculta]]");
        // The conflict copy adds no node or edge: Sombra is absent from the expected graph.
        File.WriteAllText(Path.Combine(folder, "Ideas.conflict.20250101.txt"), "[[Sombra]]");
        File.WriteAllText(Path.Combine(folder, "cifrada.png"), "FoxNotesCYPIMG....");
        File.WriteAllBytes(Path.Combine(folder, "foto.png"), Png);
        // suelta.png is referenced by no note, yet it still becomes an Image node.
        File.WriteAllBytes(Path.Combine(folder, "suelta.png"), Png);

        var builder = new FoxGraphCacheBuilder(new FoxManifestService());
        var cache = await Task.Run(() => builder.GetOrBuildGraphCacheAsync(folder));

        // Missing targets become MissingNote Falta.txt, with .txt added, and MissingImage
        // perdida.png; the two notes sharing foto.png get a SharedImage edge in each direction.
        Assert.Equal(string.Join("\n",
            "EncryptedImage cifrada.png", "EncryptedNote Secreto.fox", "Image foto.png", "Image suelta.png",
            "MissingImage perdida.png", "MissingNote Falta.txt", "Note Ideas.txt", "Note Inicio.txt",
            "Ideas.txt -ImageReference-> foto.png", "Ideas.txt -MissingImageReference-> perdida.png",
            "Ideas.txt -SharedImage-> Inicio.txt", "Inicio.txt -ImageReference-> foto.png",
            "Inicio.txt -MissingNoteReference-> Falta.txt", "Inicio.txt -SharedImage-> Ideas.txt",
            "Inicio.txt -WikiLink-> Ideas.txt", "Inicio.txt -WikiLink-> Secreto.fox"), Graph(cache));
        var inicio = cache.Nodes.Single(n => n.FileName == "Inicio.txt").Visual;
        // The style values rojo and estrella map to #E63946 and star, and the label is kept as
        // written.
        Assert.Equal(("#E63946", "star", "Portada"), (inicio.Color, inicio.Shape, inicio.LabelOverride));

        var html = FoxGraph3DHtmlRenderer.RenderGraph3DHtml(cache, "#1E1E1E", "#D4D4D4", "#2B88D4", "#252525", "#333333");
        Assert.Contains("'foxnotes://graph-open-note?file='", html);
        Assert.Contains("'foxnotes://graph-preview-image?file='", html);
        // Display names use the label override, or the name without .txt for a missing note, and
        // each kind maps to an action.
        Assert.Contains("\"fileName\":\"Inicio.txt\",\"displayName\":\"Portada\",\"kind\":\"Note\",\"actionKind\":\"open-note\"", html);
        Assert.Contains("\"fileName\":\"suelta.png\",\"displayName\":\"suelta.png\",\"kind\":\"Image\",\"actionKind\":\"preview-image\"", html);
        Assert.Contains("\"fileName\":\"Falta.txt\",\"displayName\":\"Falta\",\"kind\":\"MissingNote\",\"actionKind\":\"not-available\"", html);
        // Neither the encrypted note nor the encrypted image is named anywhere in the HTML.
        Assert.DoesNotContain("Secreto", html);
        Assert.DoesNotContain("cifrada.png", html);

        // Nothing changed, so the builder returns the same cache instance.
        Assert.Same(cache, await builder.GetOrBuildGraphCacheAsync(folder));

        // Ideas now only links back to Inicio, so its image edges, perdida.png and both
        // shared-image edges disappear from the rebuild.
        File.WriteAllText(Path.Combine(folder, "Ideas.txt"), "Volver a [[Inicio]].");
        var rebuilt = await builder.GetOrBuildGraphCacheAsync(folder);
        Assert.NotSame(cache, rebuilt);
        Assert.Equal(string.Join("\n",
            "EncryptedImage cifrada.png", "EncryptedNote Secreto.fox", "Image foto.png", "Image suelta.png",
            "MissingNote Falta.txt", "Note Ideas.txt", "Note Inicio.txt",
            "Ideas.txt -WikiLink-> Inicio.txt", "Inicio.txt -ImageReference-> foto.png",
            "Inicio.txt -MissingNoteReference-> Falta.txt", "Inicio.txt -WikiLink-> Ideas.txt",
            "Inicio.txt -WikiLink-> Secreto.fox"), Graph(rebuilt));
    }

    [Fact]
    public async Task ASectionLinkIsALinkToItsNoteAndASelfLinkIsNoLink()
    {
        var folder = TestEnvironment.NewTempFolder("graph-secciones");
        // A section link to the note itself produces no edge.
        File.WriteAllText(Path.Combine(folder, "Viajes.txt"), "=== Verano ===\nVer [[@self:Verano]].");
        // The part after # and the | caption are ignored, so the links point at Viajes.txt and at
        // a missing Falta.txt.
        File.WriteAllText(Path.Combine(folder, "Recetas.txt"), "Ver [[Viajes#Verano|el verano]] y [[Falta#Algo]].");

        var cache = await new FoxGraphCacheBuilder(new FoxManifestService()).GetOrBuildGraphCacheAsync(folder);

        Assert.Equal(string.Join("\n",
            "MissingNote Falta.txt", "Note Recetas.txt", "Note Viajes.txt",
            "Recetas.txt -MissingNoteReference-> Falta.txt", "Recetas.txt -WikiLink-> Viajes.txt"), Graph(cache));
    }
}
