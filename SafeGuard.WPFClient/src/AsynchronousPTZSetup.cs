/*
 * Runs three remote jobs against the video clip server behind a modal progress splash: reading PTZ
 * camera types and each camera's PTZ settings, writing changed PTZ settings, and renaming cameras.
 * Each public entry point packs its inputs into a state object, hands a worker method to
 * ProgressSplash, and returns the dialog's boolean result. The worker opens a WCFClientHelper,
 * posts status text through the async callback, and posts its last message again only on failure.
 * The PTZ type lists are cached in a temp file keyed by site, so a later read can skip the
 * per-type detail queries. Both write paths end by calling ResetDVRMain.DoReset to restart the
 * server so the new settings take effect.
 */
using System;
using System.Windows;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using VideoClipBuilder.Common;
using SafeGuard.WCF.Utilities;
using SafeGuard.WPF.UI;


namespace SafeGuard.WPFClient
{
	public class AsynchronousPTZSetup
	{
		/// <summary>
		/// Hashtable keys written by CachePTZData and read by LoadCachedPTZData; both must use the
		/// same keys for a cache hit.
		/// </summary>
		private const string KEY_SUPPORTED_TYPES = "types";
		private const string KEY_TYPE_DETAIL = "detail";
		private const string KEY_SITE = "site";
		/// <summary>
		/// One file under the user's temp directory; the saved table carries a single KEY_SITE
		/// entry, so it describes only one site at a time.
		/// </summary>
		private const string FILE_SITES_CACHE = "sgptz_types.tmp";
		#region general

		/// <summary>
		/// The outputs start as an empty array and null, so callers get defined values on failure.
		/// They are replaced from the state only when the dialog returns true. The camera items are
		/// updated in place with each camera's PTZ information.
		/// </summary>
		public bool GetConfigurationData( Window MainWindow, UILoginParameters login_param, List<CameraDataItem> camera_item, out string[] ptz_supported_types, out List<PTZCameraTypeParameters> ptz_supported_type_details )
		{
			bool rc = false;

			ptz_supported_types = new string[0];
			ptz_supported_type_details = null;

			AsynchronousPTZStateinfo state = new AsynchronousPTZStateinfo();
			state.LoginParameters = login_param;
			state.CameraItems = camera_item;
			state.PTZSupportedTypes = ptz_supported_types;
			state.PTZSupportedTypeDetail = ptz_supported_type_details;

			ProgressSplash.ProgressSplashInitArgs init_args;

			init_args = new ProgressSplash.ProgressSplashInitArgs( MainWindow, WindowStartupLocation.CenterOwner, "[PTZ Setup] Please Wait...", "Connecting to..." + login_param.ConnectionInfo.VideoClipServer.IPAddress );
			// The splash runs _DoGetPTZConfigurationData with this state and blocks until it
			// closes, so the state fields are final when they are read below.
			rc = new ProgressSplash() { Callback = new ProgressSplash.ProgressSplashCallback( _DoGetPTZConfigurationData, state, init_args ) }.ShowDialog().Value;

			if ( rc )
			{
				ptz_supported_types = state.PTZSupportedTypes;
				ptz_supported_type_details = state.PTZSupportedTypeDetail;
			}

			return rc;
		}

		/// <summary>
		/// Carries inputs to the worker and its results back out; the entry points read the result
		/// fields only after the dialog has closed.
		/// </summary>
		private class AsynchronousPTZStateinfo
		{
			public UILoginParameters LoginParameters { get; set; }
			public List<CameraDataItem> CameraItems { get; set; }
			public string[] PTZSupportedTypes { get; set; }
			public List<PTZCameraTypeParameters> PTZSupportedTypeDetail { get; set; }
		}

		/// <summary>
		/// This method queries all available PTZ types on the remote Video Server
		/// </summary>
		private bool _DoGetPTZConfigurationData( object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb )
		{
			// Kept as the reported error only when IsConnected returns false without throwing,
			// because every later step overwrites it.
			string message = "FATAL ERROR: Required Property Not Set, 2001";
			bool rc = false;
			AsynchronousPTZStateinfo ptz_state = (AsynchronousPTZStateinfo)state;

			WCFClientHelper<IClipStatus> client = new WCFClientHelper<IClipStatus>();
			client.IPAddress = ptz_state.LoginParameters.ConnectionInfo.VideoClipServer.IPAddress;
			client.Port = ptz_state.LoginParameters.ConnectionInfo.VideoClipServer.Port;
			client.ServiceName = ptz_state.LoginParameters.ConnectionInfo.VideoClipServer.ServiceName;

			string[] cached_ptz_supported_types;
			List<PTZCameraTypeParameters> cached_ptz_supported_type_details;
			// The cache is read before connecting; a hit fills the detail list, and the per-type
			// queries below are then skipped.
			bool has_cached = LoadCachedPTZData( ptz_state.LoginParameters.ConnectionInfo.SiteKey, out cached_ptz_supported_types, out cached_ptz_supported_type_details );
			
			if ( has_cached )
			{
				ptz_state.PTZSupportedTypes = cached_ptz_supported_types;
				ptz_state.PTZSupportedTypeDetail = cached_ptz_supported_type_details;
			}

			try
			{
				if ( client.IsConnected() )
				{
					message = "Retreiving list of supported PTZs...";
					async_cb.BeginInvoke( message, null, null );
					// The type list is always fetched again from the server, replacing any cached
					// list, while the cached detail list is kept as it stands.
					ptz_state.PTZSupportedTypes = client.TheService.GetSupportedPTZCameraTypes();

					// An empty list leaves rc false, and "Retreiving list of supported PTZs..." is
					// then posted as the failure message.
					if ( ptz_state.PTZSupportedTypes.Length > 0 )
					{
						if ( ptz_state.PTZSupportedTypeDetail == null )
						{
							//read all the info about the supported types

							ptz_state.PTZSupportedTypeDetail = new List<PTZCameraTypeParameters>();

							for ( int type_num = 0; type_num < ptz_state.PTZSupportedTypes.Length; type_num++ )
							{
								// Counts from zero, so three types show "0 of 3", "1 of 3" and "2
								// of 3".
								message = "Retreiving PTZ type data, " + type_num.ToString() + " of " + ptz_state.PTZSupportedTypes.Length.ToString();
								async_cb.BeginInvoke( message, null, null );

								PTZCameraTypeParameters ptz_type_info;
								// The loop index is passed as the type number, so the details end
								// up in the same order as PTZSupportedTypes.
								client.TheService.GetPTZTypeInformation( type_num, out ptz_type_info );
								ptz_state.PTZSupportedTypeDetail.Add( ptz_type_info );
							}
						}

						//read which type each camera has

						message = "Checking current PTZ setup...";
						async_cb.BeginInvoke( message, null, null );

						foreach ( var ci in ptz_state.CameraItems )
						{
							PTZCameraTypeParameters cam_params;
							// A camera whose query returns false keeps whatever PTZInformation it
							// already had.
							if ( client.TheService.GetCameraPTZInformation( ci.CameraNumber, out cam_params ) )
							{
								ci.PTZInformation = cam_params;
							}
						}

						rc = true;
					}

					client.Close();
				}
			}
			catch ( Exception )
			{
				message = "Remote PTZ Configuration Error";
				client.Close();
			}

			if ( !rc )
			{
				async_cb.BeginInvoke( message, null, null );
			}
			else
			{
				// for now, only save this info to a local file if we didn't previously have it.

				if ( !has_cached )
				{
					// Written only on a cache miss, so an existing cache for the same site is
					// never refreshed by a successful read.
					CachePTZData( ptz_state.LoginParameters.ConnectionInfo.SiteKey, ptz_state.PTZSupportedTypes, ptz_state.PTZSupportedTypeDetail );
				}
			}

			return rc;
		}


		/// <summary>
		/// Bundles the site key with both lists into one Hashtable and serializes it to the temp
		/// cache file, so LoadCachedPTZData can check the site before using the lists.
		/// </summary>
		private void CachePTZData( string site_key, string[] ptz_supported_types, List<PTZCameraTypeParameters> ptz_supported_type_details )
		{
			Hashtable cache_ht = new Hashtable();
			cache_ht.Add( KEY_SITE, site_key );
			cache_ht.Add( KEY_SUPPORTED_TYPES, ptz_supported_types );
			cache_ht.Add( KEY_TYPE_DETAIL, ptz_supported_type_details );

			SafeGuard.Utilities.XML.Binary.Serialize stream = new Utilities.XML.Binary.Serialize();
			string cache_file_name = System.IO.Path.Combine( System.IO.Path.GetTempPath(), FILE_SITES_CACHE );
			stream.ToDisk( cache_file_name, cache_ht, true );
		}

		/// <summary>
		/// Loads cached data for the specified site key that are stored on disk
		/// </summary>
		private bool LoadCachedPTZData( string site_key, out string[] ptz_supported_types,
				out List<PTZCameraTypeParameters> ptz_supported_type_details )
		{
			// The defaults match GetConfigurationData's, so a miss looks the same as having no
			// data.
			ptz_supported_types = new string[0];
			ptz_supported_type_details = null;

			bool rc = false;

			string cache_file_name = System.IO.Path.Combine( System.IO.Path.GetTempPath(), FILE_SITES_CACHE );

			SafeGuard.Utilities.XML.Binary.Serialize stream = new Utilities.XML.Binary.Serialize();

			if ( System.IO.File.Exists( cache_file_name ) )
			{
				Hashtable cache_ht = (Hashtable)stream.FromDisk( cache_file_name );

				if ( cache_ht != null )
				{
					string key = (string)cache_ht[KEY_SITE];

					// A cache saved for a different site is a miss, and the outputs keep their
					// defaults.
					if ( key == site_key )
					{
						ptz_supported_types = (string[])cache_ht[KEY_SUPPORTED_TYPES];
						ptz_supported_type_details = (List<PTZCameraTypeParameters>)cache_ht[KEY_TYPE_DETAIL];
						// Only a non-null detail list counts as a hit; a stored types array alone
						// does not.
						rc = ( ptz_supported_type_details != null );
					}
				}
			}

			return rc;
		}

		#endregion

		#region cameras v.3.0

		/// <summary>
		/// Start the "set new camera information" process in an asynchronous manner
		/// </summary>
		public bool SetCameraInformation( Window MainWindow, UILoginParameters login_param, List<CameraDataItem> camera_item )
		{
			// Nothing is returned but the dialog result; the worker reads PTZSetupChanged and
			// PTZInformation from each camera item.
			bool rc = false;

			// set everything ready to update new camera names
			
			AsynchronousPTZStateinfo state = new AsynchronousPTZStateinfo();
			state.LoginParameters = login_param;
			state.CameraItems = camera_item;

			ProgressSplash.ProgressSplashInitArgs init_args;

			init_args = new ProgressSplash.ProgressSplashInitArgs( MainWindow, WindowStartupLocation.CenterOwner, "[PTZ Setup] Please Wait...", "Connecting to..." + login_param.ConnectionInfo.VideoClipServer.IPAddress );
			rc = new ProgressSplash() { Callback = new ProgressSplash.ProgressSplashCallback( _DoSetCameraPTZInformation, state, init_args ) }.ShowDialog().Value;

			return rc;
		}

		/// <summary>
		/// This method actually updates the remote Video Server with the new camera PTZ information
		/// </summary>
		private bool _DoSetCameraPTZInformation( object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb )
		{
			string message = "FATAL ERROR: Required Property Not Set, 2001";
			bool rc = false;
			AsynchronousPTZStateinfo info = (AsynchronousPTZStateinfo)state;

			WCFClientHelper<IClipStatus> client = new WCFClientHelper<IClipStatus>();
			client.IPAddress = info.LoginParameters.ConnectionInfo.VideoClipServer.IPAddress;
			client.Port = info.LoginParameters.ConnectionInfo.VideoClipServer.Port;
			client.ServiceName = info.LoginParameters.ConnectionInfo.VideoClipServer.ServiceName;
		
			try
			{
				if ( client.IsConnected() )
				{
					// Starts true so each result can be folded in. The first failure sticks, but
					// the remaining changed cameras are still sent; for example, results true,
					// false, true leave rc false.
					rc = true;

					foreach ( var ni in info.CameraItems )
					{
						if ( ni.PTZSetupChanged )
						{
							message = "Updateing PTZ setup for camera #" + ni.DisplayCameraNumber;
							async_cb.BeginInvoke( message, null, null );

							bool result = client.TheService.SetCameraPTZInformation( ni.CameraNumber, ni.PTZInformation );
							if ( rc )
							{
								rc = result;
							}
						}
					}

					// If no camera has PTZSetupChanged set, rc stays true and the server is still
					// reset.
					if ( !rc )
					{
						message = "Error updating camera PTZ information";
					}

					client.Close();

					// if all camera options were set properly then reset the dvr
					
					if ( rc )
					{
						// The reset runs only when every changed camera was accepted. DoReset
						// replaces the message with its own text.
						rc = ResetDVRMain.DoReset( client, async_cb, out message );
					}
				}
			}
			catch ( Exception )
			{
				message = "Remote PTZ configuration error";
				client.Close();
			}

			if ( !rc )
			{
				async_cb.BeginInvoke( message, null, null );
			}

			return rc;
		}



		#endregion
	}

	/// <summary>
	/// Shared by the PTZ and naming write paths to restart the server after their updates.
	/// </summary>
	public static class ResetDVRMain
	{
		/// <summary>
		/// Issue Dvr restart command
		/// </summary>
		public static bool DoReset( WCFClientHelper<IClipStatus> client, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb, out string message )
		{
			// The result is false unless RestartDVRMain returns true. A null client returns false
			// with the "Resetting Server..." text as the message.
			bool rc = false;

			// all DVR's are clean-up at this point so reset them all to make new camera setup active
			message = "Resetting Server...";
			async_cb.BeginInvoke( message, null, null );

			if ( client != null )
			{
				if ( client.IsConnected() )
				{
					try
					{
						rc = client.TheService.RestartDVRMain();
						if ( rc )
						{
							// After a successful restart request it waits 3000 ms before returning
							// true, holding the calling thread.
							Thread.Sleep( 3000 );
						}
					}
					catch ( Exception )
					{ }

					if ( !rc )
					{
						message = "Failed to reset Server";
					}

					client.Close();
				}
				else
				{
					// When the connection check fails, the helper's own error text becomes the
					// message.
					message = client.ErrorMessage;
				}
			}

			return rc;
		}
	}

	/// <summary>
	/// Encapsulates all of the logic needed to update camera names in an asynchronous manner.
	/// </summary>
	public class AsynchronousCameraNaming
	{
		#region general

		/// <summary>
		/// This object stores all of the things that are needed to update camera names asynchronously
		/// </summary>
		public class AsyncUpdateCameraNamesProgressStateinfo
		{
			public SafeGuard.Server.Divis.DivisHighLevelAPI.ConnectionParameters ServerConnectionInfo { get; set; }
			public SafeGuard.Server.Divis.DivisHighLevelAPI Divis { get; set; }
			public List<CameraDataItem> NameItem { get; set; }
		}

		#endregion

		#region cameras v.3.0

		/// <summary>
		/// Start the "set new camera names" process in an asynchronous manner
		/// </summary>
		public bool UpdateNames( Window MainWindow, UILoginParameters login_param, List<CameraDataItem> camera_item )
		{
			// set everything ready to update new camera names
			
			AsyncUpdateCameraNamesProgressStateinfo state = new AsyncUpdateCameraNamesProgressStateinfo();
			state.NameItem = camera_item;
			state.ServerConnectionInfo = login_param.ConnectionInfo;

			ProgressSplash.ProgressSplashInitArgs init_args;

			init_args = new ProgressSplash.ProgressSplashInitArgs( MainWindow, WindowStartupLocation.CenterOwner, "[Setup Names] Please Wait...", "Connecting to..." + login_param.ConnectionInfo.VideoClipServer.IPAddress );
			return new ProgressSplash() { Callback = new ProgressSplash.ProgressSplashCallback( _DoUpdateCameraNames, state, init_args ) }.ShowDialog().Value;
		}

		/// <summary>
		/// This method actually updates the remote Video Server with the new camera names
		/// </summary>
		private bool _DoUpdateCameraNames( object state, ProgressSplash.ProgressUIUpdateCallbackDelegate async_cb )
		{
			string message = "FATAL ERROR: Required Property Not Set, 1001";
			AsyncUpdateCameraNamesProgressStateinfo info = (AsyncUpdateCameraNamesProgressStateinfo)state;
			// Serves both as the rename success flag and as the switch for the server reset that
			// follows.
			bool dvr_main_restart = false;

			WCFClientHelper<IClipStatus> client = new WCFClientHelper<IClipStatus>();
			client.IPAddress = info.ServerConnectionInfo.VideoClipServer.IPAddress;
			client.Port = info.ServerConnectionInfo.VideoClipServer.Port;
			client.ServiceName = info.ServerConnectionInfo.VideoClipServer.ServiceName;
			
			if ( client.IsConnected() )
			{
				try
				{
					foreach ( CameraDataItem ni in info.NameItem )
					{
						// Set true for every item, so cameras without a name change count as
						// success. With an empty NameItem list the loop never runs, the flag stays
						// false, and the default message is reported.
						dvr_main_restart = true;
						if ( ni.NameChanged )
						{
							message = "Renaming camera #" + ni.CameraNumber.ToString();
							async_cb.BeginInvoke( message, null, null );

							dvr_main_restart = client.TheService.SetCameraName( ni.CameraNumber, ni.Name );
							if ( !dvr_main_restart )
							{
								message = "Renaming failed at camera #" + ni.CameraNumber.ToString();
								// Stops at the first rejected rename; later cameras are not tried.
								break;
							}
						}
					}

					// all camera options were set properly, report success

					if ( dvr_main_restart )
					{
						message = "Finished renaming cameras";
						async_cb.BeginInvoke( message, null, null );
					}
				}
				catch ( Exception )
				{
					// An exception cancels the reset and reports a generic rename error.
					dvr_main_restart = false;
					message = "Remote camera rename error";
				}

				client.Close();
			}
			else
			{
				message = client.ErrorMessage;
			}
			
			// all DVR's are clean up at this point so reset them all to make new camera names active
			
			if ( dvr_main_restart )
			{
				// The reset runs whenever every rename succeeded, even when no name had changed.
				dvr_main_restart = ResetDVRMain.DoReset( client, async_cb, out message );
			}


			if ( !dvr_main_restart )
			{
				async_cb.BeginInvoke( message, null, null );
			}

			return dvr_main_restart;
		}

		#endregion
	}
}
