using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyviRio.Engine.Runtime;

namespace CyviRio.App.Updates;

/// <summary>
/// Manifeste signé d'une version : <c>{"manifest": "&lt;texte JSON&gt;", "signature": "&lt;base64&gt;"}</c>.
/// La signature (ECDSA P-256, SHA-256, r‖s) porte sur les octets UTF-8 du texte <c>manifest</c>,
/// qui contient <c>version</c>, <c>url</c> (l'exe), <c>size</c> (octets), <c>sha256</c> (hex) et
/// <c>notes</c> <c>{"fr", "en"}</c>.
/// </summary>
internal sealed class UpdateManifest
{
    private UpdateManifest(string version, Uri url, long size, string sha256, string? notesFr, string? notesEn)
    {
        Version = version;
        Url = url;
        Size = size;
        Sha256 = sha256;
        NotesFr = notesFr;
        NotesEn = notesEn;
    }

    public string Version { get; }
    public Uri Url { get; }
    public long Size { get; }

    /// <summary>Empreinte en hex minuscule, comme <see cref="UpdateFiles.Sha256OfFile"/>.</summary>
    public string Sha256 { get; }

    public string? NotesFr { get; }
    public string? NotesEn { get; }

    /// <summary>Lit le document et vérifie sa signature ; lève <see cref="UpdateRejectedException"/> sinon.</summary>
    public static UpdateManifest ParseAndVerify(byte[] document, string publicKeyBase64)
    {
        JsonObject? envelope, body;
        try
        {
            envelope = JsonNode.Parse(document) as JsonObject;
            var text = Json.Str(envelope, "manifest");
            var signature = Json.Str(envelope, "signature");
            if (text is null || signature is null)
                throw new UpdateRejectedException("manifeste sans texte signé ou sans signature");
            if (!UpdateSignature.Verify(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature), publicKeyBase64))
                throw new UpdateRejectedException("signature du manifeste invalide");
            body = JsonNode.Parse(text) as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new UpdateRejectedException("manifeste illisible (" + ex.Message + ")");
        }

        var version = Json.Str(body, "version");
        var sha256 = Json.Str(body, "sha256");
        long size = 0;
        if (string.IsNullOrWhiteSpace(version)
            || !UpdatePolicy.TryGetAllowedUrl(Json.Str(body, "url") ?? "", out var url)
            || body?["size"] is not JsonValue sizeValue || !sizeValue.TryGetValue(out size) || size <= 0
            || sha256 is not { Length: 64 })
            throw new UpdateRejectedException("manifeste incomplet (version, url https, size ou sha256)");
        var notes = body["notes"] as JsonObject;
        return new UpdateManifest(version!, url, size, sha256.ToLowerInvariant(),
            Json.Str(notes, "fr"), Json.Str(notes, "en"));
    }
}
