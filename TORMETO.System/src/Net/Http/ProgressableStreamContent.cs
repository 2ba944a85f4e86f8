/*
 * Wraps a readable stream as HTTP content that copies it to the outgoing stream in chunks and
 * reports the running byte total after each write. The length comes from the wrapped stream when
 * it can supply one. Disposing the content also disposes the wrapped stream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http {
	internal class ProgressableStreamContent : HttpContent {

		public ProgressableStreamContent( Stream content, IProgress<long> progress, CancellationToken cancellationToken = default( CancellationToken ) ) {

			if ( content == null )
				throw new ArgumentNullException( nameof( content ) );

			this.Content = content;
			this.Progress = progress;
			this.CancellationToken = cancellationToken;
		}

		public Stream Content { get; }

		IProgress<long> Progress { get; }

		public CancellationToken CancellationToken { get; }

		protected override async Task SerializeToStreamAsync( Stream stream, TransportContext context ) {

			var buffer = new byte[ 1048576 ];
			var bytesSent = 0L;

			// Loops until ReadAsync returns 0. The token is checked between chunks and passed to
			// each write, but the reads don't observe it.
			for ( var bytesRead = 0; ( bytesRead = await Content.ReadAsync( buffer, 0, buffer.Length ).ConfigureAwait( false ) ) > 0; ) {

				if ( CancellationToken.IsCancellationRequested )
					throw new ObjectDisposedException( "cancelled" );

				await stream.WriteAsync( buffer, 0, bytesRead, CancellationToken ).ConfigureAwait( false );
				bytesSent += bytesRead;
				// Reports the cumulative count, not the chunk size: reads of 1048576 and then
				// 524288 bytes report 1048576, then 1572864.
				Progress?.Report( bytesSent );
			}
		}

		protected override bool TryComputeLength( out long length ) {
			try {
				// Stream.Length throws NotSupportedException when the length is unknown; returning
				// false then leaves the content length unset.
				length = Content.Length;
				return true;
			} catch ( NotSupportedException ) {
				length = -1;
				return false;
			}
		}

		protected override void Dispose( bool disposing ) {
			base.Dispose( disposing );
			// The wrapped stream is owned here, so callers must not reuse it after disposal.
			Content?.Dispose();
		}
	}
}
