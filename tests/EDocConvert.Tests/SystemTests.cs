using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace EDocConvert.Tests {
	public class SystemTests {

		/// <summary>
		/// Records reports synchronously; Progress&lt;T&gt; posts to a synchronization context, so
		/// Last could still be stale after the await.
		/// </summary>
		class SyncProgress : IProgress<long> {
			public long Last;
			public void Report( long value ) => Last = value;
		}

		[Fact]
		public async Task ProgressableStreamContent_SendsWholeStreamAndReportsBytes() {
			// 17 extra bytes leave a short final chunk for power-of-two buffers.
			var data = new byte[ 3 * 1048576 + 17 ];
			new Random( 1 ).NextBytes( data );
			var progress = new SyncProgress();
			using var content = new ProgressableStreamContent( new MemoryStream( data ), progress );
			var sent = await content.ReadAsByteArrayAsync();
			Assert.Equal( data, sent );
			Assert.Equal( data.Length, progress.Last );
			Assert.Equal( data.Length, content.Headers.ContentLength );
		}

		[Fact]
		public async Task ProgressableStreamContent_StopsWhenCancelled() {
			using var cts = new CancellationTokenSource();
			// Cancelled before copying starts.
			cts.Cancel();
			using var content = new ProgressableStreamContent( new MemoryStream( new byte[ 100 ] ), null, cts.Token );
			await Assert.ThrowsAnyAsync<Exception>( () => content.CopyToAsync( new MemoryStream() ) );
		}

		[Fact]
		public void QueryBuilder_EncodesAddedValuesAndObjects() {
			var query = new QueryBuilder().Add( "q", "a b&c" ).Add( "empty", "" ).Add( "n", "日本" ).Add( "keep", "", false ).ToString();
			// Empty values are dropped unless the third argument is false, as with "keep".
			Assert.Equal( "q=a+b%26c&n=%e6%97%a5%e6%9c%ac&keep=", query );
			// Null properties are omitted.
			Assert.Equal( "Name=x%3dy&Count=3", QueryBuilder.Build( new { Name = "x=y", Count = 3, Empty = (string)null } ) );
			Assert.Throws<ArgumentException>( () => new QueryBuilder().Add( "", "v" ) );
		}
	}
}
