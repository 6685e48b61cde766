// Stands in for UnityEngine.Networking's DownloadHandler, DownloadHandlerBuffer, DownloadHandlerFile, DownloadHandlerTexture, UploadHandler, UploadHandlerRaw and UnityWebRequestTexture.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>Receives a response body.</summary>
    public abstract class DownloadHandler : IDisposable
    {
        private byte[] bytes;

        /// <summary>The received body, or null when the handler keeps no copy.</summary>
        public byte[] data => GetData();

        /// <summary>The received body as UTF-8 text.</summary>
        public string text => GetText();

        /// <summary>True once the whole body has arrived.</summary>
        public bool isDone { get; internal set; }

        /// <summary>The body kept in memory.</summary>
        protected virtual byte[] GetData()
        {
            return bytes;
        }

        /// <summary>The body decoded as UTF-8.</summary>
        protected virtual string GetText()
        {
            byte[] body = GetData();
            return body == null ? "" : Encoding.UTF8.GetString(body);
        }

        /// <summary>Copies the body from the stream; called off the main thread.</summary>
        internal virtual async Task ReceiveAsync(Stream body, Action<long> progress, CancellationToken token)
        {
            MemoryStream buffer = new MemoryStream();
            await Copy(body, buffer, progress, token);
            bytes = buffer.ToArray();
        }

        /// <summary>Copies the stream in chunks, reporting the bytes copied so far.</summary>
        internal static async Task Copy(Stream from, Stream to, Action<long> progress, CancellationToken token)
        {
            byte[] chunk = new byte[81920];
            long total = 0;
            int read;
            while ((read = await from.ReadAsync(chunk, token)) > 0)
            {
                await to.WriteAsync(chunk.AsMemory(0, read), token);
                total += read;
                progress(total);
            }
        }

        /// <summary>Releases the handler.</summary>
        public virtual void Dispose()
        {
        }
    }

    /// <summary>Keeps the body in memory.</summary>
    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Writes the body to a file.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;

        /// <summary>Creates a handler that writes to the given path.</summary>
        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }

        /// <inheritdoc/>
        internal override async Task ReceiveAsync(Stream body, Action<long> progress, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using FileStream file = File.Create(path);
            await Copy(body, file, progress, token);
        }
    }

    /// <summary>Keeps the body and turns it into a texture.</summary>
    public class DownloadHandlerTexture : DownloadHandlerBuffer
    {
        private Texture2D decoded;

        /// <summary>Creates the handler.</summary>
        public DownloadHandlerTexture(bool readable = true)
        {
        }

        /// <summary>The texture made from the PNG or JPEG body, or null when the body is neither.</summary>
        public Texture2D texture
        {
            get
            {
                if (decoded == null && data != null)
                {
                    Texture2D image = new Texture2D(2, 2);
                    decoded = image.LoadImage(data) ? image : null;
                }

                return decoded;
            }
        }

        /// <summary>The texture of a finished texture request.</summary>
        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (www.downloadHandler is not DownloadHandlerTexture handler)
            {
                throw new InvalidOperationException("The request has no texture download handler.");
            }

            return handler.texture;
        }
    }

    /// <summary>Makes texture download requests.</summary>
    public static class UnityWebRequestTexture
    {
        /// <summary>A GET request whose body becomes a texture.</summary>
        public static UnityWebRequest GetTexture(string uri, bool nonReadable = false)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET)
            {
                downloadHandler = new DownloadHandlerTexture(!nonReadable),
            };
        }
    }

    /// <summary>Supplies a request body.</summary>
    public abstract class UploadHandler : IDisposable
    {
        /// <summary>The body to send.</summary>
        public byte[] data { get; protected set; }

        /// <summary>The content type sent when the request sets none.</summary>
        public string contentType { get; set; }

        /// <summary>Releases the handler.</summary>
        public virtual void Dispose()
        {
        }
    }

    /// <summary>Sends a byte array.</summary>
    public class UploadHandlerRaw : UploadHandler
    {
        /// <summary>Creates a handler that sends the given bytes.</summary>
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
