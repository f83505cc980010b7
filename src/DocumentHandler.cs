namespace ZALNERO.Atlas.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Packaging;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Documents.Serialization;
    using System.Windows.Xps;
    using System.Windows.Xps.Packaging;

    /// <summary>
    /// DocumentHandler
    /// </summary>
    /// <seealso cref="IDisposable"/>
    public class DocumentHandler : IDisposable
    {
        /// <summary>The prefix of a resource used for constructing its URI.</summary>
        private const string uriPath = "memorystream://{0}.xps";

        /// <summary>True when resources are disposed; false otherwise.</summary>
        private bool disposed;

        /// <summary>Resource name used to build the Uniform Resource Identifier (URI) for the <see cref="Package"/>.</summary>
        private readonly string packageName;

        /// <summary>URI under which the XPS package is registered in the <see cref="PackageStore"/>.</summary>
        private readonly Uri packageUri;

        /// <summary>Initializes a new instance of the <see cref="DocumentHandler" /> class.</summary>
        /// <param name="docAsString">The document as string.</param>
        public DocumentHandler(string docAsString)
        {
            this.Document = null;
            this.disposed = false;

            // A new Guid in "N" format, 32 hex digits without hyphens, gives each instance its own
            // URI, so instances do not collide in the process-wide PackageStore.
            this.packageName = string.Format(uriPath, Guid.NewGuid().ToString("N"));
            this.packageUri = new Uri(this.packageName);
            this.LoadDocumentFromString(docAsString);
        }

        /// <summary>Gets the document.</summary>
        public FixedDocumentSequence Document { get; private set; }

        /// <summary>Converts to sequence.</summary>
        /// <param name="visuals">The visuals.</param>
        /// <param name="resourceName">The resource name used to build the package URI.</param>
        /// <returns>Fixed document sequence</returns>
        public static FixedDocumentSequence ConvertToSequence(IList<Tuple<FrameworkElement, Size>> visuals, string resourceName = "package")
        {
            // Every call with the default resourceName shares one URI. PackageStore.AddPackage
            // throws if the URI is already registered, so any earlier package is removed first.
            var uri = new Uri(string.Format(uriPath, resourceName));
            PackageStore.RemovePackage(uri);
            var stream = new MemoryStream();
            var package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite);
            // The XpsDocument is opened with this same URI string, so the returned sequence
            // resolves its parts through this registration.
            PackageStore.AddPackage(uri, package);
            var doc = new XpsDocument(package, CompressionOption.Normal, uri.ToString());
            var writer = XpsDocument.CreateXpsDocumentWriter(doc);
            var collator = writer.CreateVisualsCollator();
            // With no collator the method returns null, and Serialize(FixedDocumentSequence) turns
            // a null sequence into an empty string.
            if (collator == null)
            {
                return null;
            }

            collator.BeginBatchWrite();

            foreach (var visual in visuals)
            {
                // Each element gets a layout pass at its given size before it is written, and its
                // Height and Width are then pinned to the size that layout produced.
                visual.Item1.Measure(visual.Item2);
                visual.Item1.Arrange(new Rect(visual.Item2));
                visual.Item1.UpdateLayout();
                visual.Item1.Height = visual.Item1.ActualHeight;
                visual.Item1.Width = visual.Item1.ActualWidth;
                try
                {
                    // An element that fails with InvalidOperationException is skipped and the rest
                    // are still written, so the page count can be lower than visuals.Count.
                    collator.Write(visual.Item1);
                }
                catch (InvalidOperationException)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                }
            }

            // The batch must be ended before the sequence is read back from the document.
            collator.EndBatchWrite();
            var value = doc.GetFixedDocumentSequence();
            doc.Close();
            return value;
        }

        /// <summary>Serializes the specified visuals.</summary>
        /// <param name="visuals">The visuals.</param>
        /// <returns>String representation of an XPS document.</returns>
        public static string Serialize(IList<Tuple<FrameworkElement, Size>> visuals)
        {
            using (var ms = new MemoryStream())
            {
                var p = Package.Open(ms, FileMode.Create);
                var xd = new XpsDocument(p);
                var xw = XpsDocument.CreateXpsDocumentWriter(xd);
                // The sequence is built in its own registered package, then copied page content
                // into the package backing ms.
                FixedDocumentSequence sdoc = ConvertToSequence(visuals);

                xw.Write(sdoc);
                // The document and package are closed before ms.ToArray() so all parts are flushed
                // into the stream. The Base64 text holds the raw package bytes.
                xd.Close();
                p.Close();
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>Serializes the specified sequence.</summary>
        /// <param name="sequence">The sequence.</param>
        /// <returns>String representation of an XPS document.</returns>
        public static string Serialize(FixedDocumentSequence sequence)
        {
            if (sequence == null)
            {
                return string.Empty;
            }

            using (var ms = new MemoryStream())
            {
                var p = Package.Open(ms, FileMode.Create);
                var xd = new XpsDocument(p);
                var xw = XpsDocument.CreateXpsDocumentWriter(xd);
                xw.Write(sequence);
                xd.Close();
                p.Close();
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        private void LoadDocumentFromString(string data)
        {
            // Null, empty or non-Base64 input leaves Document null without an exception. Base64
            // that does not decode to a package throws from Package.Open.
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            byte[] rawBytes;
            try
            {
                rawBytes = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                return;
            }

            // The stream is not disposed here, because the package, and through it Document, still
            // read from it.
            var stream = new MemoryStream(rawBytes);
            var package = Package.Open(stream);
            // The store rejects a duplicate URI, so any existing registration is removed before
            // adding.
            PackageStore.RemovePackage(this.packageUri);
            PackageStore.AddPackage(this.packageUri, package);

            var doc = new XpsDocument(package, CompressionOption.Maximum, this.packageName);
            this.Document = doc.GetFixedDocumentSequence();
            doc.Close();
        }

        #region IDisposable Members

        /// <summary>Dispose resources</summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call does nothing.
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Once the URI is unregistered, Document can no longer resolve its parts
                    // through the store.
                    PackageStore.RemovePackage(this.packageUri);
                }

                this.disposed = true;
            }
        }

        /// <summary>Releases unmanaged resources and performs other cleanup operations before the <see cref="DocumentHandler" /> is reclaimed by garbage collection.</summary>
        public void Dispose()
        {
            this.Dispose(true /* disposing */);
        }
        #endregion
    }
}
