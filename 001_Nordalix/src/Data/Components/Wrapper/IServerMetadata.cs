/*
 * Dual COM interface for reading a server's metadata as XML and checking whether the server is
 * valid.
 */
using System.Runtime.InteropServices;

namespace Nordalix.Data.Components.Wrapper
{
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("6CF4CA78-D68C-4B46-810F-705F1FBF8BFE")]
	public interface IServerMetadata: IDestroy
	{
		string Server { get; set; }

		string GetMetadataXml();

		bool GetValidServerCode();
	}
}
