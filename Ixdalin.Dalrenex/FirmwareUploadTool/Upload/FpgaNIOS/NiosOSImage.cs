using System;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.FpgaNIOS
{
	/// <summary>
	/// Class handling NIOS OS image firmware upload 
	/// </summary>
	public class NiosOSImage : NiosUploader, IFirmwareImageUploader
	{
		private const string OBJECT_NAME = "NiosOSImageUploader";
		/// <summary>
		/// Base name of the OS image, handed to NiosUploader.
		/// </summary>
		private const string BASE_IMAGE_FILE_NAME = "NiosOSImage";


		/// <summary>
		/// Overridden: Get the ComponentType
		/// </summary>
		public override OcpComponent ComponentType
		{
			get
			{
				if (Disposed == false)
				{
					// Casts the extended value 19 into OcpComponent so the base sees a component
					// type.
					return (OcpComponent)ExtendedOcaComponent.NiosOSImage;
				}
				// After disposal the type is never reported; callers get ObjectDisposedException.
				throw new ObjectDisposedException(OBJECT_NAME);
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public NiosOSImage()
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
