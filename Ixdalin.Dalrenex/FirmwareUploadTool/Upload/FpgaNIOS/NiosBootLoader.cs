using System;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.FpgaNIOS
{
	/// <summary>
	/// Class handling NIOS boot loader firmware upload 
	/// </summary>
	public class NiosBootLoader : NiosUploader, IFirmwareImageUploader
	{
		private const string OBJECT_NAME = "NiosBootLoaderUploader";
		/// <summary>
		/// Base name of the boot loader image, handed to NiosUploader.
		/// </summary>
		private const string BASE_IMAGE_FILE_NAME = "NiosBootLoader";


		/// <summary>
		/// Overridden: Get the ComponentType
		/// </summary>
		public override OcpComponent ComponentType
		{
			get
			{
				if (Disposed == false)
				{
					// Casts the extended value 18 into OcpComponent so the base sees a component
					// type.
					return (OcpComponent)ExtendedOcaComponent.NiosBootLoader;
				}
				// After disposal the type is never reported; callers get ObjectDisposedException.
				throw new ObjectDisposedException(OBJECT_NAME);
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public NiosBootLoader()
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
