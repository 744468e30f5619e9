using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using ObdaVia.Model;
using ObdaVia.Interface;

using System.Threading;
using System.Windows;
using System.IO;
using GalaSoft.MvvmLight.Messaging;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
#if !DEBUG
using System.Windows.Media.Animation;
#endif
using System.Security.Cryptography;
using System.IO.IsolatedStorage;
using System.Windows.Threading;
using Microsoft.Phone.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObdaVia.ViewModel {
    public class FaqViewModel : ObdaViaViewModelBase,IRequestCallback {

        bool isLoading=true;
        public bool IsLoading {
            get { return isLoading; }
            set {
                isLoading = value;
                RaisePropertyChanged("IsLoading");
            }
        }

        List<ObjectInGroup<Faq>> faqEntries = new List<ObjectInGroup<Faq>>();
        public List<ObjectInGroup<Faq>> FaqEntries {
            get { return faqEntries; }
            set {
                faqEntries = value;
                RaisePropertyChanged("FaqEntries");
            }
        }

        #region Constructors
        public FaqViewModel() {
            TM.Default.BeginWebRequest(new Uri(TM.Default.Urls["faq"] + "?LANG=" + Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName), this, false);
        }
        #endregion

        public void WebRequestEnded(Uri uri, string stringContent) {
            Deployment.Current.Dispatcher.SmartBeginInvoke(() => {
                IsLoading = false;
            if (stringContent != null) {
                try {
                    var serializer = new JsonSerializer();
                    var o = serializer.Deserialize(new JsonTextReader(new StringReader(stringContent))) as JObject;
                    if (o != null) {
                       
                        List<ObjectInGroup<Faq>> entries = new List<ObjectInGroup<Faq>>();
                        Dictionary<string, ObjectInGroup<Faq>> objectInGroups = new Dictionary<string, ObjectInGroup<Faq>>();

                        foreach (var chapter in o.SelectToken("faq").SelectToken("chapter")) {
                            string chapterTitle = (string)chapter.SelectToken("title");
                            ObjectInGroup<Faq> objectInGroup = new ObjectInGroup<Faq>(chapterTitle);
                            entries.Add(objectInGroup);

                            objectInGroups[chapterTitle] = objectInGroup;

                            foreach (var subChapter in chapter.SelectToken("subchapter")) {
                                bool needAdd = false;
                                try {
                                    foreach (var target in subChapter.SelectToken("target")) {
                                        needAdd |= ((string)target).Equals(TM.Default.BundleId);
                                    }
                                } catch (Exception) { needAdd = true; }

                                if (needAdd) {
                                    objectInGroups[chapterTitle].Add(new Faq {
                                        Title = (string)subChapter.SelectToken("title"),
                                        Content = ((string)subChapter.SelectToken("content")).ParsedForHTML().TagLess()
                                    });
                                }

                            }
                        }
                        FaqEntries = entries;
                    }
                } catch (Exception e) {
                    TELSALIA.Utilities.Log.Show(TELSALIA.Utilities.Logs.Error, e.Message);
                }
            }
            });
        }
        
    }

}
