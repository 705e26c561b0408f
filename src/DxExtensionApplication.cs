using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
	public class DxExtensionApplication : IExtensionApplication
	{
		#region IExtensionApplication Members

		/// <summary>
		/// Provider and notification manager are made only once, so a repeated Initialize reuses
		/// them; registration still runs each time.
		/// </summary>
		void IExtensionApplication.Initialize()
		{

			// Create and register or data link provider
			if (m_provider == null)
				m_provider = new DxDataLinkAdapterProvider();

			// Make sure to look for custom properties
			// since we cache to improve performance
			if (m_notification == null)
				m_notification = DxNotificationManager.GetNotificationManager();

			DataAdapterManager.RegisterAdapterProvider(m_provider);
		}

		/// <summary>
		/// Unregisters the same provider instance that Initialize registered.
		/// </summary>
		void IExtensionApplication.Terminate()
		{
			// Unregister our data link provider
			DataAdapterManager.UnregisterAdapterProvider(m_provider);
		}

		#endregion

		protected DxDataLinkAdapterProvider m_provider;
		internal DxNotificationManager m_notification;
	}
}
