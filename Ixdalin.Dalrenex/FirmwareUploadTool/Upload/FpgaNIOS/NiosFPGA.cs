using System;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.FpgaNIOS
{
	/// <summary>
	/// Enumeration of OCP (OS) supported components, extended by FPGA specific ones
	/// </summary>
	enum ExtendedOcaComponent : int
	{
		/// <summary>
		/// Values start at 17 so they can be cast to OcpComponent and sit next to the OS components
		/// of that enum without clashing.
		/// </summary>
		NiosFPGA = 17,
		NiosBootLoader = 18,
		NiosOSImage = 19,
		NiosFileSystemOrApplication = 20,
	}

	/// <summary>
	/// Class durating FPGA (Altyra) firmware upload 
	/// </summary>
	public class NiosFPGA : NiosUploader, IFirmwareImageUploader
	{
		private const string OBJECT_NAME = "NiosFPGAUploader";
		/// <summary>
		/// Passed to the base uploader as the base name of the image file.
		/// </summary>
		private const string BASE_IMAGE_FILE_NAME = "NiosFPGA";


		/// <summary>
		/// Overridden: Get the ComponentType
		/// </summary>
		public override OcpComponent ComponentType
		{
			get
			{
				if (Disposed == false)
				{
					// The cast yields an OcpComponent value that may have no named member there.
					return (OcpComponent)ExtendedOcaComponent.NiosFPGA;
				}
				throw new ObjectDisposedException(OBJECT_NAME);
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public NiosFPGA()
			: base(BASE_IMAGE_FILE_NAME)
		{
		}


		/// <summary>
		/// Overridden: Clean-up code
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

	}
}
