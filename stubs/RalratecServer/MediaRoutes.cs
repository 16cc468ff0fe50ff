// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
namespace RalratecServer;

/// <summary>Knowledge documents, avatars (in one request or in parts) and videos.</summary>
public static class MediaRoutes
{
    /// <summary>The part size the stand-in plans avatar uploads with.</summary>
    private const int AvatarPartSize = 16 * 1024 * 1024;

    /// <summary>The part size the stand-in plans video uploads with.</summary>
    private const long VideoPartSize = 8 * 1024 * 1024;

    public static void MapMediaRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("knowledge/documents", (Store store, int? limit, string? cursor) =>
            Wire.PageResult(store.Documents.Values.Select(d => d.View()), limit, cursor));

        api.MapPost("knowledge/documents", async (Store store, HttpRequest request) =>
        {
            var file = (await request.ReadFormAsync()).Files["file"] ?? throw ApiError.Invalid("file", "file is required.");
            var document = new Document { Id = store.NewId("doc"), Name = file.FileName, ContentType = file.ContentType, SizeBytes = await Drain(file) };
            store.Documents[document.Id] = document;
            return Results.Created("knowledge/documents/" + document.Id, document.View());
        });

        api.MapDelete("knowledge/documents/{id}", (Store store, string id) =>
        {
            if (!store.Documents.Remove(id))
            {
                throw ApiError.NotFound("Document " + id);
            }

            foreach (var agent in store.Agents.Values)
            {
                if (agent.Spec["knowledge"]?["documentIds"] is System.Text.Json.Nodes.JsonArray ids)
                {
                    ids.Where(n => n?.GetValue<string>() == id).ToList().ForEach(n => ids.Remove(n));
                }
            }

            return Results.NoContent();
        });

        api.MapGet("avatars", (Store store, string? source) =>
            new { items = store.Avatars.Values.Where(a => source is null || source == "custom").Select(a => a.View()) });

        api.MapGet("avatars/{id}", (Store store, string id) => AvatarOf(store, id).View());

        api.MapPost("avatars", async (Store store, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files["file"] ?? throw ApiError.Invalid("file", "file is required.");
            var avatar = new Avatar
            {
                Id = store.NewId("avt"),
                Name = form["name"].FirstOrDefault() ?? Path.GetFileNameWithoutExtension(file.FileName),
                Type = TypeOf(file.ContentType, file.FileName),
                SizeBytes = await Drain(file),
            };
            store.Avatars[avatar.Id] = avatar;
            return Results.Created("avatars/" + avatar.Id, avatar.View());
        });

        api.MapPost("avatars/uploads", async (Store store, HttpRequest request) =>
        {
            var body = await request.BodyAsync();
            var issues = new Issues();
            var fileName = issues.Require(body.Str("fileName"), "fileName");
            var size = body.Long("size") ?? 0;
            if (size <= 0)
            {
                issues.Add("size", "size must be above zero.");
            }

            issues.ThrowIfAny();
            var upload = new AvatarUpload { Id = store.NewId("upl"), FileName = fileName, Name = body.Str("name"), Size = size, PartSize = AvatarPartSize };
            store.AvatarUploads[upload.Id] = upload;
            return Results.Created("avatars/uploads/" + upload.Id, upload.View());
        });

        api.MapPut("avatars/uploads/{id}/parts/{part:int}", async (Store store, string id, int part, HttpRequest request) =>
        {
            var upload = UploadOf(store, id);
            if (part < 1 || part > upload.PartCount)
            {
                throw ApiError.Invalid("part", "The upload has parts 1 to " + upload.PartCount + ".");
            }

            var expected = Math.Min(upload.PartSize, upload.Size - (long)(part - 1) * upload.PartSize);
            var length = await Drain(request.Body);
            if (length != expected)
            {
                throw ApiError.Invalid("part", "Part " + part + " must be " + expected + " bytes, not " + length + ".");
            }

            upload.Received.Add(part);
            return new { partNumber = part, size = length, received = upload.Received.Count, partCount = upload.PartCount };
        });

        api.MapPost("avatars/uploads/{id}/complete", (Store store, string id) =>
        {
            var upload = UploadOf(store, id);
            if (upload.Received.Count != upload.PartCount)
            {
                throw ApiError.Conflict("The upload has " + upload.Received.Count + " of " + upload.PartCount + " parts.");
            }

            var avatar = new Avatar
            {
                Id = store.NewId("avt"),
                Name = upload.Name ?? Path.GetFileNameWithoutExtension(upload.FileName),
                Type = TypeOf(null, upload.FileName),
                SizeBytes = upload.Size,
            };
            store.Avatars[avatar.Id] = avatar;
            upload.AvatarId = avatar.Id;
            return avatar.View();
        });

        api.MapDelete("avatars/uploads/{id}", (Store store, string id) =>
            store.AvatarUploads.Remove(id) ? Results.NoContent() : throw ApiError.NotFound("Upload " + id));

        api.MapPut("avatars/{id}/preview", async (Store store, string id, HttpRequest request) =>
        {
            var avatar = AvatarOf(store, id);
            var type = request.ContentType?.ToLowerInvariant();
            if (type is not ("image/png" or "image/webp"))
            {
                throw new ApiError(415, "UNSUPPORTED_MEDIA_TYPE", "A preview is image/png or image/webp.");
            }

            await Drain(request.Body);
            avatar.PreviewUrl = "/media/avatars/" + id + "/preview." + type[6..];
            return avatar.View();
        });

        api.MapDelete("avatars/{id}", (Store store, string id) =>
            store.Avatars.Remove(id) ? Results.NoContent() : throw ApiError.NotFound("Avatar " + id));

        api.MapPost("videos", async (Store store, HttpRequest request) =>
        {
            var body = await request.BodyAsync();
            var issues = new Issues();
            var video = new Video
            {
                Id = store.NewId("vid"),
                Title = issues.Require(body.Str("title"), "title"),
                Filename = issues.Require(body.Str("filename"), "filename"),
                MimeType = issues.Require(body.Str("mimeType"), "mimeType"),
                Bytes = body.Long("bytes") ?? 0,
                Description = body.Str("description"),
                SharedWithSubOrgs = body.Bool("sharedWithSubOrgs") ?? false,
            };
            if (video.Bytes <= 0)
            {
                issues.Add("bytes", "bytes must be above zero.");
            }

            issues.ThrowIfAny();
            store.Videos[video.Id] = video;
            var parts = (int)((video.Bytes + VideoPartSize - 1) / VideoPartSize);
            return Results.Created("videos/" + video.Id, new
            {
                video = video.View(),
                upload = new { mode = parts == 1 ? "single" : "multipart", partSize = VideoPartSize, parts },
            });
        });
    }

    private static Avatar AvatarOf(Store store, string id) => Wire.Of(store.Avatars, id, "Avatar");

    private static AvatarUpload UploadOf(Store store, string id) => Wire.Of(store.AvatarUploads, id, "Upload");

    /// <summary>glb, zip or image, from the content type or else the file name.</summary>
    private static string TypeOf(string? contentType, string fileName) => contentType switch
    {
        "model/gltf-binary" => "glb",
        "application/zip" => "zip",
        { } t when t.StartsWith("image/", StringComparison.Ordinal) => "image",
        _ => Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant() is { Length: > 0 } ext ? ext : "unknown",
    };

    /// <summary>Reads the upload to its end and counts it; the stand-in keeps none of its bytes.</summary>
    private static Task<long> Drain(IFormFile file) => Drain(file.OpenReadStream());

    private static async Task<long> Drain(Stream stream)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            total += read;
        }

        return total;
    }
}
