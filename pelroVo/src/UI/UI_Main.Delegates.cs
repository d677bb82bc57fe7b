using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Media.TextFormatting;
using Newtonsoft.Json;
using System.Timers;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using log4net;
using pelroVo.Models;

namespace pelroVo.UI
{
    /// <summary>
    /// Interaction logic for UI_Main.xaml
    /// </summary>

    //Create UI_Main class inherits from Window class
    public partial class UI_Main : Window
    {
        //Create a delegate for the Two_Bool_Parameter_Delegate
        private delegate void Two_Bool_Parameter_Delegate(bool p1, bool p2);
        //Create a delegate for the One_Bool_Parameter_Delegate
        private delegate void One_Bool_Parameter_Delegate(bool p1);

        //Create a delegate for the VU
        public delegate void VUDelegate(int pValue);

        //Create a delegate for the RefreshPresentationsFromSiteTerminatedHandler
        public delegate void RefreshPresentationsFromSiteTerminatedHandler(List<Presentation> pPresentationList, List<Speaker> pSpeakers);
    }
}
