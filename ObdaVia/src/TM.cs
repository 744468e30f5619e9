/*
 * Holds the app's single TM instance. It is built on first access from the Assets/Data/ObdaVia.xml
 * asset, which supplies the name, bundle id, log switch, capability names, a URL table and service
 * endpoints formed as the "baseurl" entry plus each service value. It sets up the push
 * notification channel, falls back to a background worker that polls for messages, and checks
 * trial status against the server. Requests go out asynchronously as GET or multipart POST, and
 * responses are read chunk by chunk into a RequestState and handed to an IRequestCallback or, for
 * sends, an ISendCallback. Requests built here identify the device by DeviceId, most also send the
 * user nickname, and SendInProgress guards message sends and photo uploads.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Documents;
using System.Windows.Threading;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Notification;
using Microsoft.Phone.Marketplace;
using TELSALIA.Controls;
using TELSALIA.Utilities;
using System.Text;
using ObdaVia.Interface;
using System.Reflection;
using ObdaVia.Assets.AppResources;
using GalaSoft.MvvmLight.Messaging;
using ObdaVia.Model;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.IO.IsolatedStorage;
using ObdaVia.ViewModel;
using GalaSoft.MvvmLight;
using System.Windows.Media.Animation;
using System.Windows.Resources;

namespace ObdaVia
{
		/// <summary>
		/// Implements IRequestCallback so the constructor can pass itself as the receiver of the
		/// trial message count response, handled in WebRequestEnded.
		/// </summary>
		public class TM : IRequestCallback
		{
				/// <summary>
				/// Stays null until CreatingANotificationChannel finds or creates the channel named
				/// "ObdaViaChannel"; if that fails it stays null and StartFetchingMessage polls
				/// instead. UpdateNotifications and the bind and unbind helpers expect it to be
				/// set.
				/// </summary>
				HttpNotificationChannel httpNotificationChannel;
				LicenseInformation licenseInformation = new LicenseInformation ();
				ProgressIndicator progressIndicator = new ProgressIndicator ();

				/// <summary>
				/// Empty until DeviceId first finds the DeviceUniqueId property; if the property is
				/// unavailable the string stays empty and the lookup is tried again on the next
				/// read.
				/// </summary>
				string _deviceId = "";
				/// <summary>
				/// A value below zero means the counter has not been read from settings yet;
				/// LastLocalId loads it on first use.
				/// </summary>
				int lastLocalId = -1;

				/// <summary>
				/// Set by StartFetchingMessage and never reset in this class, so channel setup and
				/// the first fetch happen at most once per run.
				/// </summary>
				private bool _isFetching;
				/// <summary>
				/// The polling worker; executeTask keeps looping only while this field is non-null
				/// and no cancellation is pending, so StopTimer clearing it also ends the loop.
				/// </summary>
				BackgroundWorker backgroundWorker;

				/// <summary>
				/// Created during type initialization, so the first touch of TM runs the
				/// constructor, with its XML load and, in trial mode, the message count request.
				/// </summary>
				static TM obdaVia = new TM ();

				public static TM Default {
						get {
								return TM.obdaVia;
						}
				}

				public string Name { get; private set; }

				public string BundleId { get; set; }

				public Settings Settings { get; set; }

				/// <summary>
				/// Indexes the URL table directly, so a missing "baseurl" entry throws
				/// KeyNotFoundException; the constructor reads this while building each service
				/// endpoint.
				/// </summary>
				public string ObdaViaBaseUrl {
						get {
								return Urls ["baseurl"];	
						}
				}
				static string _assemblyShortName = null;
				public static string AssemblyShortName {
						get {
								if (_assemblyShortName == null) {
										Assembly assembly = Assembly.GetExecutingAssembly();
							
					
										_assemblyShortName = assembly.FullName.Split (new char[] { ',' })[0];
								}
				
								return _assemblyShortName;
						}
				}
		
				public Dictionary<string, ObdaVia.Model.Service> RemoteServices { get; private set; }

				public Dictionary<string, string> Urls { get; private set; }

				public List<string> Capabilities { get; private set; }

				/// <summary>
				/// Asks the license information on every read rather than caching the answer.
				/// </summary>
				public bool IsTrial {
						get {
								return licenseInformation.IsTrial ();
						}
				}

				/// <summary>
				/// Set from the server's message count in WebRequestEnded; while true, SendMessage
				/// navigates to the trial page instead of sending.
				/// </summary>
				public bool TrialExpired { get; set; }

				public ProgressIndicator ProgressIndicator {
						get {
								return this.progressIndicator;	
						}
				}

				/// <summary>
				/// Set during a message send or photo upload; SendMessage and SendUserImage start
				/// nothing new while it is true.
				/// </summary>
				public bool SendInProgress { get; private set; }

				public string DeviceId {
						get {
								// Each byte of DeviceUniqueId is appended as two uppercase hex
								// digits, so bytes 0x0A, 0xFF yield "0AFF". Appending relies on
								// the field being empty when the loop starts.
								if (_deviceId.Length == 0) {
										object uniqueId;
										if (_deviceId.Length == 0) {
												if (DeviceExtendedProperties.TryGetValue ("DeviceUniqueId", out uniqueId)) {
														if (null != uniqueId) {

																foreach (byte b in (byte[])uniqueId) {
																		_deviceId += b.ToString ("X2");
																}
														}
												}
										}
								}

								return _deviceId;
						}
				}

				/// <summary>
				/// The getter loads "lastlocalid" from Settings once, defaulting to 0. The setter
				/// writes every change back, so each LastLocalId++ in SendMessage persists the id
				/// it hands out: a stored 5 yields "5" and stores 6.
				/// </summary>
				public int LastLocalId {
						get {
								if (lastLocalId < 0) {
										lastLocalId = this.Settings.GetInt ("lastlocalid", 0);

								}
				
								return lastLocalId;
						}
						set {
								lastLocalId = value;
								Settings.Set ("lastlocalid", lastLocalId);
						}
				}

				/// <summary>
				/// Loads the configuration in order: root attributes, then capabilities, URLs and
				/// services, because each service endpoint is built from the already loaded
				/// "baseurl". Any failure is only logged and leaves the collections as far as they
				/// got, while the finally block still creates Settings and sets the indicator text.
				/// Outside the designer, a trial copy then asks the server for its message count,
				/// with this instance as callback and no progress indicator.
				/// </summary>
				private TM ()
				{
						try {
								// Load setting from xml file.
								XDocument xDocument = XDocument.Load ("Assets/Data/ObdaVia.xml");
								// A missing root attribute makes Value throw, and so does a log
								// value that bool.Parse rejects; either jumps to the catch before
								// any list is created.
								Name = xDocument.Root.Attribute ("name").Value;
								BundleId = xDocument.Root.Attribute ("bundleid").Value;
								Log.IsEnable = bool.Parse (xDocument.Root.Attribute ("log").Value);
				
								// Load the capabilities.
								Capabilities = new List<string> ();
								foreach (XElement e in from element
										in xDocument.Descendants ("capability")
						  select element) {
										Capabilities.Add (e.Attribute ("name").Value);
								}
				
								// Load the urls.
								Urls = new Dictionary<string, string> ();
								foreach (XElement e in from element
										in xDocument.Descendants ("url")
						  select element) {
										// Dictionary.Add throws on a duplicate id, so a repeated
										// url or service id ends loading at that element.
										Urls.Add (e.Attribute ("id").Value, e.Attribute ("value").Value);
								}

								// Load the services.
								RemoteServices = new Dictionary<string, ObdaVia.Model.Service> ();
								foreach (XElement service in from element
										in xDocument.Descendants ("service")
						  select element) {
										// The endpoint is the base URL and the service value
										// joined with no separator handling: a base of "B/" and a
										// value of "send" give "B/send".
										RemoteServices.Add (service.Attribute ("id").Value,
				                    new ObdaVia.Model.Service {
														Id = service.Attribute ("id").Value,
				                        			Value = ObdaViaBaseUrl + service.Attribute ("value").Value
												});
								}
						} catch (Exception ex) {
								Log.Show (Logs.Exception, ex.Message);
						} finally {
								// Runs even when the XML could not be read, so Settings exists and
								// the indicator has its loading text either way.
								Settings = new Settings ();
								ProgressIndicator.DefaultText = AppResources.Loading;
						}


						// Skipped in the designer, so no device id lookup or network request
						// happens there.
						if (false == ViewModelBase.IsInDesignModeStatic) {
								if (IsTrial) {	
										// Uses the overload without a progress indicator. The
										// response comes back through WebRequestEnded, and the
										// call needs a "get_device_message_count" service entry.
										BeginWebRequest (
												new Uri (RemoteServices ["get_device_message_count"].Value + "?DEVICEID=" + DeviceId), this, false);
								}
						}
				}

				/// <summary>
				/// Acts only on a JSON object whose error_code is SUCCESS. The trial counts as
				/// expired when message_count is strictly greater than trial_message_max, so 10 of
				/// 10 is still allowed and 11 of 10 expires it. A null body (which failed requests
				/// pass), any other code, a JSON array or missing count tokens leave TrialExpired
				/// unchanged.
				/// </summary>
				public void WebRequestEnded (Uri uri, string stringContent)
				{
						if (stringContent != null) {
								JsonSerializer serializer = new JsonSerializer ();

								// Text that is not JSON makes Deserialize throw here, outside the
								// try, so the exception goes back to the read callback, whose
								// catch logs it and calls this method again with null.
								var result = serializer.Deserialize (new JsonTextReader (new StringReader (stringContent))) as JObject;
								if (null != result) {
										try {
												string error_code = (string)result.SelectToken ("error_code");
												switch (error_code) {
												case "SUCCESS":
														int trial_message_max = (int)result.SelectToken ("trial_message_max");
							                int message_count = (int)result.SelectToken ("message_count");
							                TrialExpired = message_count > trial_message_max;	
														break;
												default:
														break;
												}

										} catch (Exception) {

										}
								} 
						} 
				}

				/// <summary>
				/// Needs a stored nickname and runs its body once. It sets up the push channel,
				/// fetches messages right away, and starts the polling worker only if no channel
				/// could be obtained.
				/// </summary>
				internal void StartFetchingMessage ()
				{
						if (Default.Settings.Get ("nickname") != null && false == _isFetching) {
								_isFetching = true;

								CreatingANotificationChannel ();
								ViewModelLocator.MainStatic.Discussions.FetchMessage ();

								if (null == httpNotificationChannel) {
										StartTimer ();
								}
						}
				}

		/// <summary>
		/// Stops any earlier worker first so only one polling loop runs; executeTask then runs on
		/// the worker's background thread.
		/// </summary>
		void StartTimer ()
		{
			StopTimer ();
			backgroundWorker = new BackgroundWorker ();
			backgroundWorker.WorkerSupportsCancellation = true;
			backgroundWorker.DoWork += executeTask;
			backgroundWorker.RunWorkerAsync ();
		}

		/// <summary>
		/// Detaches executeTask and requests cancellation of a busy worker. It then blocks the
		/// calling thread, sleeping 2.5 seconds per check, for as long as CancellationPending
		/// reports true, before dropping the worker.
		/// </summary>
		void StopTimer ()
		{
			if (null != backgroundWorker) {
				backgroundWorker.DoWork -= executeTask;

				if (backgroundWorker.IsBusy) {
					backgroundWorker.CancelAsync ();

					while (backgroundWorker.CancellationPending) {
						Thread.Sleep (2500);
					}
				}

				backgroundWorker = null;
			}	
		}

				/// <summary>
				/// Waits 5 seconds before each check and calls FetchMessage only when no fetch is
				/// already running, so a slow fetch is not started twice.
				/// </summary>
				void executeTask (object sender, DoWorkEventArgs e)
				{
						while (null != backgroundWorker && false == backgroundWorker.CancellationPending) {
								Thread.Sleep (5000);
								if (false == ViewModelLocator.MainStatic.Discussions.FetchInProgress) {
					ViewModelLocator.MainStatic.Discussions.FetchMessage ();
								}
						}
				}

				/// <summary>
				/// Looks up a channel the push service already holds under "ObdaViaChannel" before
				/// creating one. A found channel only gets its handlers, while a new one is also
				/// opened after its handlers are attached. If creating it throws, the method
				/// returns with the field null. A URI that is already present is registered at
				/// once; otherwise registration waits for ChannelUriUpdated.
				/// </summary>
				public void CreatingANotificationChannel ()
				{

			if (null == httpNotificationChannel) {					
					try {
									httpNotificationChannel = HttpNotificationChannel.Find ("ObdaViaChannel");
								} catch (Exception ex) {
									Log.Show (Logs.Exception, "HttpNotificationChannel.Find(\"ObdaViaChannel\") " + ex.Message);
								}
				
				if (null == httpNotificationChannel) {
					try {
										httpNotificationChannel = new HttpNotificationChannel ("ObdaViaChannel");
									} catch (Exception ex) {
										Log.Show (Logs.Exception, "new HttpNotificationChannel(\"ObdaViaChannel\", ObdaViaBaseUrl) " + ex.Message);
						return;
					}

					// Register for all the events before attempting to open the channel.			
									SetUpDelegates ();
									httpNotificationChannel.Open ();
								} else {
									SetUpDelegates ();
								}

							if (httpNotificationChannel.ChannelUri != null) {
									SendURIToService (httpNotificationChannel.ChannelUri);
							}
					}
				}

				/// <summary>
				/// Each call adds another set of handlers; the null check in
				/// CreatingANotificationChannel keeps this to one call per channel object.
				/// </summary>
				void SetUpDelegates ()

				{
						httpNotificationChannel.ChannelUriUpdated += new EventHandler<NotificationChannelUriEventArgs> (httpNotificationChannel_ChannelUriUpdated);
						httpNotificationChannel.HttpNotificationReceived += new EventHandler<HttpNotificationEventArgs> (httpNotificationChannel_HttpNotificationReceived);
						httpNotificationChannel.ShellToastNotificationReceived += new EventHandler<NotificationEventArgs> (httpNotificationChannel_ShellToastNotificationReceived);
						httpNotificationChannel.ErrorOccurred += new EventHandler<NotificationChannelErrorEventArgs> (httpNotificationChannel_ErrorOccurred);
				}

				/// <summary>
				/// Every new URI from the push service is registered with the server again, going
				/// through the same consent prompt logic in SendURIToService.
				/// </summary>
				void httpNotificationChannel_ChannelUriUpdated (object sender, NotificationChannelUriEventArgs e)
				{
 
						SendURIToService (e.ChannelUri);
				}

		/// <summary>
		/// The first time either notification setting is missing, the user gets a Yes/No message
		/// box. Index 0 (Yes) enables both toast and tile notifications, while No or a dismissed
		/// box (null result) disables both, and the choice is then applied. Later calls just
		/// reapply the stored settings. The box is asynchronous, so the device registration below
		/// is sent without waiting for the answer.
		/// </summary>
		void SendURIToService (Uri uri)
		{
			AsyncCallback asyncCallback = null;

			// CALLED when channel URI is generated by the Push Notification Service (also from 'CreatingANotificationChannel').            					
			if (false == Default.Settings.HasId ("ToastNotificationsEnabled") || false == Default.Settings.HasId ("TileNotificationsEnabled")) {
				try {
					string title = AppResources.NotificationsTitle;
					string content = AppResources.NotificationsText;
					List<string> buttons = new List<string> () { AppResources.Yes, AppResources.No };
					int focusButtonIndex = 0;
					MessageBoxIcon icon = MessageBoxIcon.None;
					
					if (null == asyncCallback) {
						asyncCallback = asyncResult => {
							int? selectionButtonIndex = Guide.EndShowMessageBox (asyncResult);
							Default.Settings.ToastNotificationsEnabled = selectionButtonIndex.HasValue && 0 == selectionButtonIndex.Value;
							Default.Settings.TileNotificationsEnabled = selectionButtonIndex.HasValue && 0 == selectionButtonIndex.Value;
							UpdateNotifications ();
						};
					}
					
					// An exception here is swallowed with nothing stored, so the settings stay
					// missing and the question is asked again with the next URI.
					Guide.BeginShowMessageBox (title, content, buttons, focusButtonIndex, icon, asyncCallback, null);
				} catch (Exception) {
				}
			} else {
				// Already displayed a msgbox -> a simple update is enough so no callback from here.
				UpdateNotifications ();
			}
			
			
            Log.Show (Logs.Debug, "Notification channel URI:" + uri.ToString ());
							
							// The channel URI becomes a query value, so it is escaped in full,
							// including its ":" and "/" characters.
							string channelUri = Uri.EscapeDataString (uri.ToString ());
            
										// Registration is fire and forget: with no callback and no
										// progress indicator, only failures show up, in the log.
										Uri requestUri = new Uri (RemoteServices ["register_device"].Value + "?DEVICEID=" + DeviceId
										                          + "&DEVICETOKEN=" + channelUri
										                          + "&BUNDLEID=" + BundleId);
            

            Log.Show (Logs.Debug, "Register device URI:" + requestUri.ToString ());
										
										BeginWebRequest (requestUri, null, false);
				}

				/// <summary>
				/// Binds or unbinds toast and tile independently, following the two settings. The
				/// helpers check the current bound state first, so repeated calls change nothing
				/// once the channel matches.
				/// </summary>
				public void UpdateNotifications ()
				{
						if (Default.Settings.ToastNotificationsEnabled) {
								BindingANotificationsChannelToAToastNotification ();
						} else {
								UnbindingANotificationsChannelToAToastNotification ();
						}
						
						if (Default.Settings.TileNotificationsEnabled) {
								BindingANotificationsChannelToATileNotification ();
						} else {
								UnbindingANotificationsChannelToATileNotification ();
				}
				}
		
				/// <summary>
				/// Every error type, including a failed open, is accepted and ignored; nothing here
				/// resets the channel or starts polling.
				/// </summary>
				void httpNotificationChannel_ErrorOccurred (object sender, NotificationChannelErrorEventArgs e)
				{
						// Error handling logic for your particular application would be here.			
						switch (e.ErrorType) {
						case ChannelErrorType.ChannelOpenFailed:
								break;

						case ChannelErrorType.PayloadFormatError:
								break;

						case ChannelErrorType.MessageBadContent:
								break;

						case ChannelErrorType.NotificationRateTooHigh:
								break;

						case ChannelErrorType.PowerLevelChanged:
								break;

						default:
								break;
						}
				}

				/// <summary>
				/// A toast arriving while the app runs only signals a fetch; its content is not
				/// read.
				/// </summary>
				void httpNotificationChannel_ShellToastNotificationReceived (object sender, NotificationEventArgs e)
				{			
			if (e.Collection != null) {
								ViewModelLocator.MainStatic.Discussions.FetchMessage ();
						} 				
				}

				/// <summary>
				/// The raw payload itself is ignored; a notification with both body and headers
				/// just triggers a fetch.
				/// </summary>
				void httpNotificationChannel_HttpNotificationReceived (object sender, HttpNotificationEventArgs e)
				{
			if (e.Notification.Body != null && e.Notification.Headers != null) {					
								ViewModelLocator.MainStatic.Discussions.FetchMessage ();
						} 
				}

				/// <summary>
				/// Each of these four helpers checks the channel's current bound state before
				/// calling Bind or Unbind, so it acts only when the state differs.
				/// </summary>
				private void BindingANotificationsChannelToATileNotification ()
				{
						if (false == httpNotificationChannel.IsShellTileBound) {
								httpNotificationChannel.BindToShellTile ();
						}
				}

				private void UnbindingANotificationsChannelToATileNotification ()
				{
						if (httpNotificationChannel.IsShellTileBound) {
								httpNotificationChannel.UnbindToShellTile ();
						}
				}

				private void BindingANotificationsChannelToAToastNotification ()
				{
						if (false == httpNotificationChannel.IsShellToastBound) {
								httpNotificationChannel.BindToShellToast ();		
						}
				}

				private void UnbindingANotificationsChannelToAToastNotification ()
				{
						if (httpNotificationChannel.IsShellToastBound) {
								httpNotificationChannel.UnbindToShellToast ();
						}
				}

				/// <summary>
				/// Queues the work on the UI dispatcher, so request callbacks on other threads can
				/// call it. While progressIndicator.ChildWindowPopup is non-null the call changes
				/// nothing. Otherwise a null message clears the text and hides the label before
				/// showing, and exceptions from Show are swallowed.
				/// </summary>
				internal void ShowProgressIndicator (ProgressTypes progressType, string message)
				{			
						Deployment.Current.Dispatcher.SmartBeginInvoke (
                () => 
                { 
					if (null == progressIndicator.ChildWindowPopup) {
                        if (null != message) {
                            progressIndicator.Text = message;
                            progressIndicator.ShowLabel = true;
                        } else {
							progressIndicator.Text = "";
                            progressIndicator.ShowLabel = false;
                        }

								progressIndicator.ProgressType = progressType;

								try {
										progressIndicator.Show ();
								} catch (Exception) {

								}
						}
                });
				}

				/// <summary>
				/// Goes through the dispatcher like ShowProgressIndicator, so background response
				/// callbacks can call it.
				/// </summary>
				public void HideProgressIndicator ()
				{
						Deployment.Current.Dispatcher.SmartBeginInvoke (
                () => { progressIndicator.Hide (); });
				}

				#region Web Reader
				/// <summary>
				/// With parameters the request is a multipart POST through PostMultiPartAsync;
				/// without them it is a plain GET through BeginGetResponse. Both pass RespCallBack
				/// a RequestState holding the callback and the request. A failure while starting
				/// hides the indicator, logs, and rethrows to the caller, and the callback is not
				/// called.
				/// </summary>
				public void BeginWebRequest (Uri requestUri, Dictionary<string, object> parameters, IRequestCallback requestCallback, bool showProgressIndicator, 
                                     string message)
				{
						try {
								if (showProgressIndicator) {
										ShowProgressIndicator (ProgressTypes.IndeterminateTop, message);
								}

								HttpWebRequest webRequest = WebRequest.Create (requestUri) as HttpWebRequest;

								if (parameters != null) {
										webRequest.PostMultiPartAsync (parameters, RespCallBack, new RequestState { 
												RequestCallback = requestCallback, WebRequest = webRequest 
										}, null);
								} else {
										webRequest.BeginGetResponse (new AsyncCallback (RespCallBack), new RequestState { 
												RequestCallback = requestCallback, WebRequest = webRequest 
										});
								}
						} catch (Exception ex) {
								HideProgressIndicator ();
								Log.Show (Logs.Exception, ex.Message);
								throw ex;
						}
				}

				public void BeginWebRequest (Uri requestUri, IRequestCallback requestCallback, bool showProgressIndicator, 
                                     string message)
				{
						BeginWebRequest (requestUri, null, requestCallback, showProgressIndicator, message);
				}

				/// <summary>
				/// Fills in the searching text as the indicator message.
				/// </summary>
				public void BeginWebRequest (Uri requestUri, IRequestCallback requestCallback, bool showProgressIndicator)
				{
						BeginWebRequest (requestUri, requestCallback, showProgressIndicator, AppResources.ProgressSearching);
				}

				/// <summary>
				/// Shows the indicator with the searching text.
				/// </summary>
				public void BeginWebRequest (Uri requestUri, IRequestCallback requestCallback)
				{
						BeginWebRequest (requestUri, requestCallback, true);
				}

				/// <summary>
				/// Completes the response and starts the first read of up to
				/// RequestState.BUFFER_SIZE bytes into the state's buffer. If EndGetResponse
				/// throws, for example on an HTTP error status, the indicator is hidden and the
				/// callback gets a null body.
				/// </summary>
				static void RespCallBack (IAsyncResult asyncResult)
				{					
						RequestState rs = (RequestState)asyncResult.AsyncState;
						try {
								rs.WebResponse = rs.WebRequest.EndGetResponse (asyncResult);				
								rs.ResponseStream = rs.WebResponse.GetResponseStream ();
								rs.ResponseStream.BeginRead (rs.BufferRead, 0, RequestState.BUFFER_SIZE, ReadResponseCallBack, rs);						
						} catch (Exception ex) {
								Default.HideProgressIndicator ();
								Log.Show (Logs.Exception, ex.Message);

								if (null != rs.RequestCallback) {
										rs.RequestCallback.WebRequestEnded (rs.WebRequest.RequestUri, null);										
								}
						}
				}

				/// <summary>
				/// Each completed chunk is decoded as UTF-8 and appended, and the next BeginRead is
				/// issued until a read returns 0. The stream is then closed and the callback gets
				/// the text; only after that is the indicator hidden. Any exception closes the
				/// response and reports a null body.
				/// </summary>
				static void ReadResponseCallBack (IAsyncResult asyncResult)
				{
						RequestState rs = (RequestState)asyncResult.AsyncState;
						try {
								int read = rs.ResponseStream.EndRead (asyncResult);
								if (read > 0) {
										rs.RequestData.Append (Encoding.UTF8.GetString (rs.BufferRead, 0, read));						
										rs.ResponseStream.BeginRead (rs.BufferRead, 0, RequestState.BUFFER_SIZE, ReadResponseCallBack, rs);
								} else {
										string stringContent = null;
										// Bodies of zero or one character count as empty: "1"
										// reaches the callback as null, while "{}" arrives
										// unchanged.
										if (rs.RequestData.Length > 1) {
												stringContent = rs.RequestData.ToString ();
										}										

										rs.ResponseStream.Close ();	
										if (null != rs.RequestCallback) {
												rs.RequestCallback.WebRequestEnded (rs.WebRequest.RequestUri, stringContent);
										}
										Default.HideProgressIndicator ();
								}
						} catch (Exception ex) {
								Default.HideProgressIndicator ();
								Log.Show (Logs.Exception, ex.Message);
								rs.WebResponse.Close ();

								if (null != rs.RequestCallback) {
										rs.RequestCallback.WebRequestEnded (rs.WebRequest.RequestUri, null);										
								}
						}
				}

				/// <summary>
				/// Notifies the id of the last received remote message (ACK RECEIVED).
				/// </summary>
				public void Commit (int lastRemoteId)
				{
						// A fire-and-forget GET: the nickname is escaped, the id is written in
						// decimal, and with no callback only failures are logged.
						Model.Service service = Default.RemoteServices ["commit"];
						Uri requestUri = new Uri (service.Value + "?DEVICEID=" + Default.DeviceId
						                          + "&USERNAME=" + Uri.EscapeDataString (ViewModelLocator.UserStatic.Nickname)
						                          + "&LAST_MESSAGE_ID=" + lastRemoteId);
										
										BeginWebRequest (requestUri, null, false);
				}
				
				public void CommitAttachment (string attachment)
				{
						// The attachment string goes into the query as given, unlike the escaped
						// nickname, so the caller has to pass a value that is already valid in a
						// URL.
						Model.Service service = Default.RemoteServices ["commit_attachment"];
						Uri requestUri = new Uri (service.Value + "?DEVICEID=" + Default.DeviceId
						                          + "&USERNAME=" + Uri.EscapeDataString (ViewModelLocator.UserStatic.Nickname)
						                          + "&ATTACHMENT=" + attachment);
										
										BeginWebRequest (requestUri, null, false);
				}

				public void AckReceived (List<string> uuids)
				{

						// Dictionary indexing throws KeyNotFoundException if no "ack_received"
						// service was loaded.
						var service = TM.Default.RemoteServices ["ack_received"];
            
						HttpWebRequest webRequest = WebRequest.Create (new Uri (service.Value)) as HttpWebRequest;

						// Sent as multipart fields; UUID[] carries the whole list under one key,
						// the same key SendMessage uses.
						var parameters = new Dictionary<string, object> ();
						parameters ["DEVICEID"] = DeviceId;
						parameters ["USERNAME"] = ViewModelLocator.UserStatic.Nickname;
						parameters ["UUID[]"] = uuids;

						// Fire-and-forget: the response is only closed, whatever the result, and no
						// progress is shown.
						webRequest.PostMultiPartAsync (parameters, asyncResult => {
								try {
										webRequest.EndGetResponse (asyncResult).Close ();
								} catch (Exception) {
								}
						}, null, null);
				}


				public void SendMessage (string recipients, string message, ProgressTypes progressType, string groupId, string localId, string guid,
												ISendCallback sender)
				{
						// An expired trial never reaches the server: the indicator is hidden, a
						// "NavigationRequest" message carries the relative URI of TrialPage.xaml,
						// and the sender gets no callback.
						if (TrialExpired) {
								HideProgressIndicator ();
				Messenger.Default.Send (
						new Uri ("/" + AssemblyShortName + ";component/View/TrialPage.xaml",
				                        UriKind.Relative), "NavigationRequest");
				
								return;
						}

						// Runs only when no send is active and both strings are non-empty; a call
						// made while busy with valid input is dropped without any callback.
						// Recipients are split on spaces with empty entries removed, so " a  b "
						// gives TO[] ["a", "b"].
						if (!SendInProgress && !string.IsNullOrEmpty (recipients) && !string.IsNullOrEmpty (message)) {
								Dictionary<string, object> parameters = new Dictionary<string, object> ();
								
								try {
										ShowProgressIndicator (progressType, AppResources.ProgressSending);

										SendInProgress = true;

										Model.Service service = Default.RemoteServices ["send_message"];
										HttpWebRequest webRequest = WebRequest.Create (new Uri (service.Value)) as HttpWebRequest;

										parameters ["DEVICEID"] = DeviceId;
										parameters ["USERNAME"] = ViewModelLocator.UserStatic.Nickname;
										parameters ["FROM_USER"] = ViewModelLocator.UserStatic.Nickname;
										parameters ["TO[]"] = recipients.Split (new string[]{ " " }, StringSplitOptions.RemoveEmptyEntries).ToList ();
										parameters ["BODY"] = message;
										parameters ["LOCAL_ID[]"] = new List<string> ();
										parameters ["UUID[]"] = new List<string> ();

										if (null != groupId) {
												parameters ["GROUP"] = groupId;
						parameters ["GROUP_ID"] = groupId;
												parameters ["MEMBERS"] = recipients.Split (new string[]{ " " }, StringSplitOptions.RemoveEmptyEntries).ToList ();
										}

										// A caller-supplied localId and guid are kept only for a
										// single recipient or a group. Otherwise ids are
										// generated: for recipients "a b", no group and a stored
										// counter of 5, LOCAL_ID[] becomes ["5", "6"] with two new
										// GUIDs, and the supplied pair is ignored.
										if (null != localId && null != guid && (((System.Collections.Generic.List<string>)parameters ["TO[]"]).Count == 1
			                    || null != groupId)) {
																(parameters ["LOCAL_ID[]"] as List<string>).Add (localId);
																(parameters ["UUID[]"] as List<string>).Add (guid);
										} else {
												// With a group the loop stops after the first
												// recipient, so a group message gets exactly one
												// local id and one GUID.
												foreach (string recipient in parameters ["TO[]"] as List<string>) {
														(parameters ["LOCAL_ID[]"] as List<string>).Add ((LastLocalId++).ToString ());
														(parameters ["UUID[]"] as List<string>).Add (System.Guid.NewGuid ().ToString ());
														if (null != groupId) {
																break;
														}
												}
										}
										
										List<string> attachments = message.GetAttachments ();				
										parameters ["ATTACHMENTS"] = attachments.Count;
										int index = 1;
										foreach (string attachment in attachments) {
												parameters ["attachment" + index++] = "media://" + AttachmentViewModel.GetToken (attachment);
										}


										// The sender sees the parameters, ids included, before the
										// post starts; the same dictionary comes back later in
										// SendCallback with REMOTE_ID[] added.
										sender.SendInProgress (parameters);
				
										// Once the response starts, MessageResponseCallback reads
										// its stream; the RequestState carries Parameters and
										// Sender so that callback can report per message.
										webRequest.PostMultiPartAsync (parameters, asyncResult => {		
												try {
														WebResponse webResponse = webRequest.EndGetResponse (asyncResult);
					RequestState rs = new RequestState {
														WebRequest = webRequest, 
														WebResponse = webResponse, 
														ResponseStream = webResponse.GetResponseStream (),
					    Parameters = parameters,
                    Sender = sender}; 
						
														rs.ResponseStream.BeginRead (rs.BufferRead, 0, RequestState.BUFFER_SIZE, MessageResponseCallback, rs);
												} catch (Exception e) {				
							if (null != sender) {
                // A failed response maps every local id to "-1" as its remote id and reports
                // failure to the sender, before the busy flag is cleared and the not-sent message
                // is shown.
                var local_ids = (List<string>)parameters ["LOCAL_ID[]"];
                var remote_ids = new List<string> (local_ids);
																for (int i = 0; i < remote_ids.Count; i++) {
																		remote_ids [i] = "-1";
																}

																parameters ["REMOTE_ID[]"] = remote_ids;

																sender.SendCallback (parameters, false);
                }

                HideProgressIndicator ();
									SendInProgress = false;
							
							Deployment.Current.Dispatcher.SmartBeginInvoke (() => {
							
							HUD.Default.Type = HUDTypes.Message;
							HUD.Default.Text = AppResources.ErrorMessageNotSent;
							HUD.Default.Show ();
							
							Log.Show (Logs.Exception, e.Message);
							});				
						}
					}, null, ProgressIndicator.ProgressBar);
				} catch (Exception ex) {
										// A failure while building or starting the request is
										// reported the same way as a failed response: all remote
										// ids "-1", SendCallback with false, the busy flag cleared
										// and the not-sent message shown.
										if (null != sender) {
												List<string> local_ids = (List<string>)parameters ["LOCAL_ID[]"];
												List<string> remote_ids = new List<string> (local_ids);
												for (int i = 0; i < remote_ids.Count; i++) {
														remote_ids [i] = "-1";
												}

												parameters ["REMOTE_ID[]"] = remote_ids;

												sender.SendCallback (parameters, false);
										}

										HideProgressIndicator ();
										SendInProgress = false;

										Deployment.Current.Dispatcher.SmartBeginInvoke (() => {
												
												HUD.Default.Type = HUDTypes.Message;
												HUD.Default.Text = AppResources.ErrorMessageNotSent;
												HUD.Default.Show ();
										});
										Log.Show (Logs.Exception, ex.Message);
								}	
						} else if (string.IsNullOrEmpty (message) || string.IsNullOrEmpty (recipients)) {													
								HideProgressIndicator ();
						}
				}

				/// <summary>
				/// Passes no local id or GUID, so ids always come from the LastLocalId counter and
				/// new GUIDs.
				/// </summary>
				public void SendMessage (string recipients, string message, ProgressTypes progressType, string groupId, ISendCallback sender)
				{
						SendMessage (recipients, message, progressType, groupId, null, null, sender);
				}

				/// <summary>
				/// Collects the reply chunk by chunk. At the end it closes the stream, clears
				/// SendInProgress and hides the indicator, then parses the reply as a JSON
				/// container with one row per message. The sender gets one SendCallback, with
				/// REMOTE_ID[] aligned to LOCAL_ID[], and only when the state holds an
				/// ISendCallback and parameters.
				/// </summary>
				void MessageResponseCallback (IAsyncResult asyncResult)
				{
						RequestState rs = asyncResult.AsyncState as RequestState;
						int read;
						try {
								read = rs.ResponseStream.EndRead (asyncResult);
						} catch (Exception e) {
								// A broken read ends the response as an empty one.
								Log.Show (Logs.Exception, e.Message);
								rs.RequestData.Clear ();
								read = 0;
						}
						if (read > 0) {
								rs.RequestData.Append (Encoding.UTF8.GetString (rs.BufferRead, 0, read));						
				rs.ResponseStream.BeginRead (rs.BufferRead, 0, RequestState.BUFFER_SIZE, MessageResponseCallback, rs);
						} else {
								string stringContent = null;
								if (rs.RequestData.Length > 1) {
										stringContent = rs.RequestData.ToString ();
								}										

								rs.ResponseStream.Close ();
								SendInProgress = false;
								HideProgressIndicator ();
								

								if (null != rs.Sender) {
										if (rs.Sender is ISendCallback && null != rs.Parameters) {
												JsonSerializer serializer = new JsonSerializer ();
												JContainer result = null;
												try {
														result = null != stringContent
																? serializer.Deserialize (new JsonTextReader (new StringReader (stringContent))) as JContainer
																: null;
												} catch (JsonException e) {
														Log.Show (Logs.Exception, e.Message);
												}
												// An empty, broken or unparsable response marks every
												// message unsent and shows the not-sent message.
												if (null != result && result.Count() > 0) {
														// Every remote id starts as "-1", and only a SUCCESS
														// row overwrites it, at the position of its
														// local_id. For LOCAL_ID[] ["5", "6"] and the rows
														// (SUCCESS, 5, message_id 900) and (BLACKLISTED, 6),
														// REMOTE_ID[] becomes ["900", "-1"], the callback
														// reports true and the blacklisted text is shown.
														bool atLeastOneMessageSent = false;
														var local_ids = (List<string>)rs.Parameters ["LOCAL_ID[]"];
														var remote_ids = new List<string> (local_ids);
														for (int i = 0; i < remote_ids.Count; i++) {
																remote_ids [i] = "-1";
														}

														rs.Parameters ["REMOTE_ID[]"] = remote_ids;
				foreach (var row in result) {

														// A row that throws while being read is skipped;
														// rows before and after it still count.
														try {
					string error_code = (string)row.SelectToken ("error_code");
					if (error_code == "SUCCESS") {											
						atLeastOneMessageSent = true;
                    var local_id = (string)row.SelectToken ("local_id");

																										if (local_ids.Contains (local_id)) {
																												remote_ids [local_ids.IndexOf (local_id)] = (string)row.SelectToken ("message_id");
																										}
						var group_id = (string)row.SelectToken ("group_id");
                    // A group id returned by the server replaces GROUP_ID in the parameters handed
                    // back to the sender.
                    if (null != group_id) {
                        rs.Parameters ["GROUP_ID"] = group_id;
                    }
					} else {
						var local_id = (string)row.SelectToken ("local_id");
																										if (local_ids.Contains (local_id)) {
																												remote_ids [local_ids.IndexOf (local_id)] = "-1";
																										}

                        // The not-sent text is the default; BLACKLISTED,
                        // INVALID_RECIPIENT_USERNAME and INVALID_USERNAME get their own texts.
                        // Each failed row queues its own message.
                        Deployment.Current.Dispatcher.SmartBeginInvoke (() => {
                                                                   
							HUD.Default.Type = HUDTypes.Message;
							HUD.Default.Text = AppResources.ErrorMessageNotSent;

                            switch (error_code) {
                                case "BLACKLISTED":
								HUD.Default.Text = AppResources.ErrorBlacklisted;
                                    break;
                                case "INVALID_RECIPIENT_USERNAME":
                                    HUD.Default.Text = AppResources.ErrorInvalidRecipientUsername;
                                    break;
                                case "INVALID_USERNAME":
                                    HUD.Default.Text = AppResources.ErrorInvalidUsername;
                                    break;
                            }                            
							HUD.Default.Show ();
                        });
					}
														} catch (Exception) {

														}

				}
														((ISendCallback)rs.Sender).SendCallback (rs.Parameters, atLeastOneMessageSent);
												} else {
														rs.Parameters ["REMOTE_ID[]"] = ((List<string>)rs.Parameters ["LOCAL_ID[]"]).Select (id => "-1").ToList ();
														((ISendCallback)rs.Sender).SendCallback (rs.Parameters, false);
														Deployment.Current.Dispatcher.SmartBeginInvoke (() =>
				{
														
					HUD.Default.Type = HUDTypes.Message;
					HUD.Default.Text = AppResources.ErrorMessageNotSent;
					HUD.Default.Show ();
				});
												}

												
										}
								}
								// Hides the indicator again, after the sender has been notified.
								Default.HideProgressIndicator ();								
						}
				}

		/// <summary>
		/// Acts only on a BitmapSource, and only when nothing is sending. The image is rendered at
		/// 114 by 114 pixels with UniformToFill, so it fills the square and is cropped. It is then
		/// saved as a JPEG at quality 80 to contacts/&lt;nickname&gt;.jpg before the upload starts.
		/// The storage steps run outside the try, so their exceptions reach the caller.
		/// </summary>
		public void SendUserImage (ImageSource image)
		{
			if (!SendInProgress && image is BitmapSource) {
				Image imageTmp = new Image ();
				imageTmp.Source = image;
				imageTmp.Width = 114;
				imageTmp.Height = 114;
				imageTmp.Stretch = Stretch.UniformToFill;
				WriteableBitmap wb = new WriteableBitmap (imageTmp, null);
				IsolatedStorageFile dataStore = IsolatedStorageFile.GetUserStoreForApplication ();
						// The old file is deleted first because OpenOrCreate does not truncate;
						// otherwise a smaller new JPEG could keep trailing bytes of the old file.
						if (dataStore.FileExists ("contacts/" + ViewModelLocator.UserStatic.Nickname + ".jpg")) {
								dataStore.DeleteFile ("contacts/" + ViewModelLocator.UserStatic.Nickname + ".jpg");
						}

						if (!dataStore.DirectoryExists ("contacts")) {
								dataStore.CreateDirectory ("contacts");
						}

				using (IsolatedStorageFileStream isolatedStorageFileStream = dataStore.OpenFile ("contacts/" + ViewModelLocator.UserStatic.Nickname + ".jpg",
                                                                FileMode.OpenOrCreate)) {
						wb.SaveJpeg (isolatedStorageFileStream, 114,
                114, 0, 80);
				}				

						try {
								SendInProgress = true;
								
								Model.Service service = Default.RemoteServices ["user_photo"];
								HttpWebRequest webRequest = WebRequest.Create (new Uri (service.Value)) as HttpWebRequest;
								
								Dictionary<string, object> parameters = new Dictionary<string, object> ();
								parameters ["DEVICEID"] = DeviceId;
								parameters ["USERNAME"] = ViewModelLocator.UserStatic.Nickname;
								parameters ["photo"] = "file://contacts/" + ViewModelLocator.UserStatic.Nickname + ".jpg";
								ShowProgressIndicator (ProgressTypes.DeterminateTop, AppResources.ProgressUploading);
								
								webRequest.PostMultiPartAsync (parameters,  asyncResult => {		
										try {
												WebResponse webResponse = webRequest.EndGetResponse (asyncResult);
					RequestState rs = new RequestState { WebRequest = webRequest, WebResponse = webResponse, ResponseStream = webResponse.GetResponseStream () }; 
				rs.ResponseStream.BeginRead (rs.BufferRead, 0, RequestState.BUFFER_SIZE, UserImageResponseCallback, rs);
										} catch (Exception ex) {
												Log.Show (Logs.Exception, ex.Message);
										}
								
								// The busy flag and indicator are cleared as soon as the response
								// starts or fails, not when it has been fully read.
								SendInProgress = false;
								HideProgressIndicator ();										
								}, null, ProgressIndicator.ProgressBar);
						} catch (Exception ex) {
								HideProgressIndicator ();
								SendInProgress = false;
								
								Log.Show (Logs.Exception, ex.Message);
						}							
				}
		}
		/// <summary>
		/// A fire-and-forget GET; the local copy under contacts/ is left in place.
		/// </summary>
		public void RemoveUserImage ()
		{
			Model.Service service = Default.RemoteServices ["remove_user_photo"];
			Uri requestUri = new Uri (service.Value + "?DEVICEID=" + Default.DeviceId + "&USERNAME=" + Uri.EscapeDataString (ViewModelLocator.UserStatic.Nickname));
						
						BeginWebRequest (requestUri, null, false);
		}
				/// <summary>
				/// Reads the upload reply to its end and discards the text. A failed read counts as
				/// the end, after which the stream is closed and the indicator hidden.
				/// </summary>
				void UserImageResponseCallback (IAsyncResult asyncResult)
				{
						RequestState rs = asyncResult.AsyncState as RequestState;
						int read;
						try {
								read = rs.ResponseStream.EndRead (asyncResult);
						} catch (Exception ex) {
								Log.Show (Logs.Exception, ex.Message);
								read = 0;
						}
						if (read > 0) {											
								rs.RequestData.Append (Encoding.UTF8.GetString (rs.BufferRead, 0, read));						
				rs.ResponseStream.BeginRead (rs.BufferRead, 0, RequestState.BUFFER_SIZE, UserImageResponseCallback, rs);
						} else {
								rs.ResponseStream.Close ();		
								Default.HideProgressIndicator ();								
						}
				}
		#endregion
	}
}
