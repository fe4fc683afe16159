/*
 * Runs a desktop tool that connects to a Modbus RTU device over a serial port, identifies it,
 * loads its XML description and shows, edits and polls its registers through bindable properties
 * and commands. StartConnectCMDImpl calls TryToConnect, which opens the port in SetupModBus and
 * reads the device ID. It maps that ID to a description file through moddlookup.txt and hands off
 * to ReadDataFromDevice, which builds the header rows, data types, item tree, demo-page setup and
 * grouped parameter list. Once polling starts, dataTimer fires TimerTask, which sets IsPolling and
 * runs PollModBus on the thread pool to refresh the chart, table and indicators. Foreground reads
 * and writes share the one bus with polling through two flags: they wait while IsPolling is set
 * and raise _usingModbus, and PollModBus skips any cycle that starts while _usingModbus is set.
 */
using LiquidTechnologies.XmlObjects;
using LiquidXmlObjects.BannerMODDFileSchema.Tns;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Net.Http;
using System.Windows.Input;
using Telerik.Maui.Controls.Compatibility.Chart;
using CommsLibNetX;
using LiquidXmlObjects.SnapConfigFile.Tns;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Storage;
using SensonixIFCsNetX;
using Sentry;
using ObmeRa;
using System.IO.Ports;
using System.Net;
using Telerik.Maui.Controls.Compatibility;
using Command = Microsoft.Maui.Controls.Command;
using Application = Microsoft.Maui.Controls.Application;

namespace BellaNiaTel
{
    public class MainViewModel : INotifyPropertyChanged
    {
        #region Private Variables
        /// <summary>
        /// Counts the instances created in this process. Each constructor increments it and copies
        /// the result into _thisClassNum, so the first instance gets 1 and the second gets 2.
        /// </summary>
        private static int numClasses;
        /// <summary>
        /// Static, so every instance shares it. XmlReader_ErrorHandler sets it for any reported XML
        /// problem, and TryToConnect clears it at the start of each attempt and reads it at the end
        /// to choose its return value.
        /// </summary>
        private static bool _xmlError;
        /// <summary>
        /// Holds the traffic window that WatchCommsCmdImpl opens; each open replaces the previous
        /// reference.
        /// </summary>
        private static TrafficWatcher tWatcher;
        private bool _showFactoryReset;
        private ObservableCollection<string> _trafficData;

        private bool _showBTLoadProgBar;
        /// <summary>
        /// Set for the whole of a read-write page read or write. Both of those commands do nothing
        /// while it is set, so a second press during a transfer is ignored.
        /// </summary>
        private bool _doingReadWriteModbus;
        private string _deviceName;
        /// <summary>
        /// Backs both IsPolling and IsNotPolling. TimerTask sets it before a poll cycle and
        /// PollModBus clears it at the end; foreground code that needs the bus spins on it in 10 ms
        /// steps before starting.
        /// </summary>
        private bool _polling;
        /// <summary>
        /// Set by foreground code around its own register reads and writes, and by PollModBus
        /// around its graph and table reads. PollModBus skips the whole cycle when it finds this
        /// set at the start.
        /// </summary>
        private bool _usingModbus;
        private string _demoTableTitle;
        private string _demoChartLabel;
        private string _demoYAxisLabel;
        private string _demoXAxisLabel;
        /// <summary>
        /// LastPoint1 carries the latest chart value and its label text; all three points are set
        /// to null when polling restarts and on disconnect.
        /// </summary>
        private DataPoint _lastPoint1;
        private DataPoint _lastPoint2;
        private DataPoint _lastPoint3;
        private List<string> _baudRateList;
        private List<string> _parityList;
        private bool _singleWireChecked;
        private string _commPort;
        private string _baudRate;
        private string _paritySel;
        private string _titleText;
        private string _baudRateVal;
        private string _parityVal;
        /// <summary>
        /// Slave address used for every device request. TryToConnect sets it from the typed SID,
        /// and a successful SID write in SetSIDCMDImpl or WriteConfigDataCMDImpl replaces it.
        /// </summary>
        private int _slaveIDVal;
        private string _userSID;
        /// <summary>
        /// SetupModBus fills these three fields with one ObmeRa.Device object seen through
        /// different interfaces; register reads and writes go through _modBusDev, and the connect
        /// call goes through _theDevice.
        /// </summary>
        private ObmeRa.Device _rawDev;
        private IDeviceEx _theDevice;
        private IModbusIOLDevice _modBusDev;
        private bool _updtReady;
        private bool _showStartPollingButton;
        private bool _showStopPollingButton;
        /// <summary>
        /// Header (settings) rows built by ProcessDevHdrItems, one per header item other than
        /// factoryreset; WriteConfigDataCMDImpl writes them back.
        /// </summary>
        private List<DeviceHeaderItem> _configData;
        /// <summary>
        /// Flat list of every displayed parameter row in read order. The write pass finds bit-field
        /// rows by walking forward from a row while ModBusAddr stays the same, so rows for one
        /// register must sit next to each other.
        /// </summary>
        private ObservableCollection<DataItemDispRow> _allParamsData;
        private List<IndItemData> _indData;
        /// <summary>
        /// Deserialized description of the connected device. ReadDataFromDevice and everything it
        /// calls read from it, so TryToConnect must load it before they run.
        /// </summary>
        private ModdElm moddElm;
        /// <summary>
        /// Captured when the main page loads; until then ExeOnMainThread falls back to
        /// MainThread.BeginInvokeOnMainThread.
        /// </summary>
        private IDispatcher _uiDispatcher;
        private List<uint> DemoModbusAddrs;
        private List<int> DemoBitLens;
        private List<double> DemoScaleFactors;
        private List<string> DemoPointLabels;
        private int DemoYaxisMax;
        private int DemoYaxisMin;
        /// <summary>
        /// Full groups currently collapsed on the parameters page. TapOnAllParamsGroupImpl parks a
        /// group here while a placeholder takes its place in AllParamsGroups, then finds it again
        /// by name to expand it.
        /// </summary>
        private List<DataItemDispRowGrp> _hiddenAllParamsGroups;
        private ObservableCollection<DataItemDispRowGrp> _allParamsGroups;
        /// <summary>
        /// Data-item collections parsed from the description. FindDataItem searches them in order,
        /// and PollModBus does nothing while the list is empty.
        /// </summary>
        private List<DevDataItems> _devDataItemsCol;
        private bool _connectingToDev;
        private bool _findingSID;
        private bool _showSpinnerOnConfigPage;
        private bool _showWriteButton;
        private bool _showReadButton;
        private bool _showDisConnButton;
        private bool _showConnectButton;
        private bool _connected;
        private string _readWriteHeaderText;
        private bool _usingReadWrite;
        private bool _usingGraph;
        private bool _usingTable;
        /// <summary>
        /// Both flags are set when the description's Y-axis title contains an @ reference; the
        /// titles are then read from a device value instead of being fixed text.
        /// </summary>
        private bool _yTitleIsRef;
        private bool _chartTitleIsRef;
        private bool _pollOnceVis;
        private string _startModbusReadRegsVal;
        private int _readStepperVal;
        private string _startModbusWriteRegsVal;
        private int _writeStepperVal;
        private Telerik.Maui.Controls.Compatibility.DataControls.RadListView curListView;
        /// <summary>
        /// Chart control handed in by a chart page's loaded command. UpdateForChangedSeries uses
        /// it, so it must be set before SelectedSeries changes.
        /// </summary>
        private RadCartesianChart curChart;
        private CartesianSeries savedChartSeries;
        /// <summary>
        /// Series setup keyed by the data-item ID of each graph series, added in description order.
        /// BuildAllParamsDisplayList looks series up by position with ElementAt, so that order
        /// matters.
        /// </summary>
        private Dictionary<string, SeriesData> chartSeriesDict;
        private List<string> _seriesNames;
        private string _selectedSeries;
        /// <summary>
        /// True only while PollOnceCMDImpl runs; it keeps PollModBus from lengthening the timer
        /// period during a manual single poll.
        /// </summary>
        private bool _pollingOnce;
        private bool _showBootLoadTile;
        /// <summary>
        /// The one comms object shared by the device object, the GregBus helper and the Utils read
        /// and write calls; its CommsBuffer feeds the traffic window.
        /// </summary>
        private CommsLibNetX.Comms _commsIfc;
        private int _thisClassNum;
        public GregBus gregBus;
        /// <summary>
        /// Poll period in milliseconds, starting at 1000. PollModBus adds 1000 whenever a cycle
        /// takes more than half of it, and nothing in this class lowers it again.
        /// </summary>
        private int _pollingTime;
        private CancellationTokenSource _cancelTokenSource;
        /// <summary>
        /// Indicator fill brushes keyed by colour name. Indicator state texts in the description
        /// are used as keys here, so they must be Red, Yellow or Green or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, Brush> _brushes;
        /// <summary>
        /// Fixed-point format strings indexed by the number of decimal places, so index 2 is F2;
        /// FormatValue caps the index at 5.
        /// </summary>
        private List<string> DispFormatStrs;
        private Assembly _assembly;
        private string _asmPath;
        /// <summary>
        /// Items read each poll cycle for the graph, the table and the indicators, plus the items
        /// the read-write page reads and writes. ReadDataFromDevice fills them from the
        /// description's demo elements.
        /// </summary>
        private List<DevDataItem> GraphListToPoll;
        private List<DevDataItem> TableListToPoll;
        private List<DevDataItem> IndListToPoll;
        private List<DevDataItem> RWPageModbusList;
        /// <summary>
        /// ChartData holds at most this many points; PollModBus removes the oldest one each time a
        /// new point pushes the count past it.
        /// </summary>
        private const int MAXNUMDEMOGRAPHPTS = 5;
        /// <summary>
        /// CheckForUpdates sets _newVersion and _updatePath, and AppUpdateCMDImpl uses them;
        /// _currentVersion is the running assembly's version that the feed is compared with.
        /// </summary>
        private string _newVersion;
        private Version _currentVersion;
        private string _curVersion;
        private string _updatePath;
        private string AppDataPath;
        /// <summary>
        /// Created disabled at the end of TryToConnect, so StartPollingCMDImpl,
        /// BackFromConfigPageCMDImpl and CleanupForDisconnect need a connect attempt first. Its
        /// callback is TimerTask.
        /// </summary>
        private System.Threading.Timer dataTimer;
        /// <summary>
        /// Also created disabled in TryToConnect. WatchCommsCmdImpl starts it with a 500 ms period,
        /// and TurnOffTrafficTimer and CleanupForDisconnect stop it.
        /// </summary>
        private System.Threading.Timer trafficTimer;
        #endregion Private Variables

        #region Public C#-only Properties
        public event PropertyChangedEventHandler PropertyChanged;

        public bool ShowFactoryReset
        {
            get { return _showFactoryReset; }
            set
            {
                _showFactoryReset = value;
                OnPropertyChanged("ShowFactoryReset");
            }
        }

        private MainModel _theModel;
        /// <summary>
        /// Holds the data types, Modbus register lists and reference dictionaries. Several
        /// properties below read and write straight through it, so it must be set before they are
        /// used, as the constructor does first.
        /// </summary>
        public MainModel TheModel
        {
            get => _theModel;
            set
            {
                _theModel = value;
                OnPropertyChanged("TheModel");
            }
        }

        public ObservableCollection<string> TrafficData
        {
            get => _trafficData;
            set
            {
                _trafficData = value;
                OnPropertyChanged("TrafficData");
            }
        }
        #endregion Public C#-only Properties
        
        #region Public NonAlias properties
        public ObservableCollection<string> SerialPortList { get; set; }
        public ObservableCollection<string> BaudRateList { get; set; }
        public string[] ParityList { get; set; }
        public bool ShowBTLoadProgBar { get => _showBTLoadProgBar;
            set
            {
                _showBTLoadProgBar = value;
                OnPropertyChanged("ShowBTLoadProgBar");
            }
        }

        

        public bool DoingReadWriteModbus
        {
            get => _doingReadWriteModbus;
            set
            {
                _doingReadWriteModbus = value;
                OnPropertyChanged("DoingReadWriteModbus");
            }
        }

        public string DeviceName
        {
            get => _deviceName;
            set
            {
                _deviceName = value;
                OnPropertyChanged("DeviceName");
            }
        }

        public string DemoTableTitle { get => _demoTableTitle;
            set
            {
                _demoTableTitle = value;
                OnPropertyChanged("DemoTableTitle");
            }
        }

        public string DemoChartLabel { get => _demoChartLabel; 
            set
            {
                _demoChartLabel = value;
                OnPropertyChanged("DemoChartLabel");
            }
        }

        public string DemoYAxisLabel { get => _demoYAxisLabel;
            set
            {
                _demoYAxisLabel = value;
                OnPropertyChanged("DemoYAxisLabel");
            }
        }

        public string DemoXAxisLabel { get => _demoXAxisLabel; 
            set
            {
                _demoXAxisLabel = value;
                OnPropertyChanged("DemoXAxisLabel");
            }
        }

        public DataPoint LastPoint1 { get => _lastPoint1; 
            set
            {
                _lastPoint1 = value;
                OnPropertyChanged("LastPoint1");
            }
        }

        public DataPoint LastPoint2 { get => _lastPoint2; 
            set
            {
                _lastPoint2 = value;
                OnPropertyChanged("LastPoint2");
            }
        }

        public DataPoint LastPoint3 { get => _lastPoint3; 
            set
            {
                _lastPoint3 = value;
                OnPropertyChanged("LastPoint3");
            }
        }

        public bool SingleWireChecked
        {
            get => _singleWireChecked;
            set
            {
                _singleWireChecked = value;
                OnPropertyChanged("SingleWireChecked");
            }
        }

        /// <summary>
        /// A null value is dropped and the old port kept. An empty string is accepted, which
        /// RefreshPortsCMDImpl sets when no port exists, and TryToConnect then skips opening the
        /// bus.
        /// </summary>
        public string CommPort
        {
            get => _commPort;
            set
            {
                if (value != null)
                {
                    _commPort = value;
                    OnPropertyChanged("CommPort");
                }
            }
        }

        /// <summary>
        /// Baud rate as text. TryToConnect and the command handlers parse it with int.Parse, so it
        /// must hold digits; null is dropped as for CommPort.
        /// </summary>
        public string BaudRate
        {
            get => _baudRate;
            set
            {
                if (value != null)
                {
                    _baudRate = value;
                    OnPropertyChanged("BaudRate");
                }
            }
        }

        public string ParitySelection
        {
            get => _paritySel;
            set
            {
                // Null is ignored, as for CommPort and BaudRate: a picker that leaves the page sends null.
                if (value != null)
                {
                    _paritySel = value;
                    OnPropertyChanged("ParitySelection");
                }
            }
        }

        public string TitleText
        {
            get => _titleText;
            set
            {
                _titleText = value;
                OnPropertyChanged("TitleText");
            }
        }

        public string BaudRateVal
        {
            get => _baudRateVal;
            set
            {
                _baudRateVal = value;
                OnPropertyChanged("BaudRateVal");
            }
        }

        public string ParityVal
        {
            get => _parityVal;
            set
            {
                _parityVal = value;
                OnPropertyChanged("ParityVal");
            }
        }

        public int SlaveIDVal
        {
            get => _slaveIDVal;
            set
            {
                _slaveIDVal = value;
                OnPropertyChanged("SlaveIDVal");
            }
        }

        public string UserSID
        {
            get => _userSID;
            set
            {
                _userSID = value;
                OnPropertyChanged("UserSID");
            }
        }

        public bool IsUpdateReady
        {
            get => _updtReady;
            set
            {
                _updtReady = value;
                OnPropertyChanged("IsUpdateReady");
            }
        }

        public bool IsPolling
        {
            get => _polling;
            set
            {
                _polling = value;
                OnPropertyChanged("IsPolling");
            }
        }

        /// <summary>
        /// Inverse view of the same flag as IsPolling. Setting it also raises IsPolling so that
        /// bindings to either name refresh.
        /// </summary>
        public bool IsNotPolling
        {
            get => !_polling;
            set
            {
                _polling = !value;
                OnPropertyChanged("IsNotPolling");
                OnPropertyChanged("IsPolling");
            }
        }

        public bool ShowStartPollingButton
        {
            get => _showStartPollingButton;
            set
            {
                _showStartPollingButton = value;
                OnPropertyChanged("ShowStartPollingButton");
            }
        }

        public bool ShowStopPollingButton
        {
            get => _showStopPollingButton;
            set
            {
                _showStopPollingButton = value;
                OnPropertyChanged("ShowStopPollingButton");
            }
        }

          /// <summary>
          /// Replaced as a whole by ProcessDevHdrItems and CleanupForDisconnect;
          /// WriteConfigDataCMDImpl walks it to send settings back to the device.
          /// </summary>
          public List<DeviceHeaderItem> ConfigData
        {
            get => _configData;
            set { _configData = value;
                OnPropertyChanged("ConfigData");
                }
        }

        public ObservableCollection<DataItemDispRow> AllParamsData
        {
            get => _allParamsData;
            set
            {
                _allParamsData = value;
                OnPropertyChanged("AllParamsData");
            }
        }

        /// <summary>
        /// Indicator rows. PollModBus pairs entry i here with entry i of IndListToPoll, so both
        /// lists must keep the same order; ReadDataFromDevice fills them together.
        /// </summary>
        public List<IndItemData> IndData { get => _indData; set { _indData = value;
                OnPropertyChanged("IndData");} }

        public List<DataItemDispRowGrp> HiddenAllParamsGroups { get => _hiddenAllParamsGroups;
            set
            {
                _hiddenAllParamsGroups = value;
                OnPropertyChanged("HiddenAllParamsGroups");
            }
        }

        /// <summary>
        /// Bound grouped list for the parameters page. TapOnAllParamsGroupImpl assigns whole new
        /// collections to it rather than editing it in place.
        /// </summary>
        public ObservableCollection<DataItemDispRowGrp> AllParamsGroups { get => _allParamsGroups;
            set
            {
                _allParamsGroups = value;
                OnPropertyChanged("AllParamsGroups");
            }
        }
        /// <summary>
        /// Changed in place by PollModBus, which clears and refills it through the main thread; the
        /// constructor creates it.
        /// </summary>
        public ObservableCollection<TableDataRow> TableData { get; set; }

        /// <summary>
        /// The value lives in TheModel, and this property only adds the change notice;
        /// ModbusRegsWrite and RWPageModbusRegs below work the same way.
        /// </summary>
        public List<ModbusRegItem> ModbusRegsRead
        {
            get => TheModel.ModbusRegReadItems;
            set
            {
                TheModel.ModbusRegReadItems = value;
                OnPropertyChanged("ModbusRegsRead");
            }
        }

        public List<ModbusRegItem> ModbusRegsWrite
        {
            get => TheModel.ModbusRegWriteItems;
            set
            {
                TheModel.ModbusRegWriteItems = value;
                OnPropertyChanged("ModbusRegsWrite");
            }
        }

        public List<ModbusRegItem> RWPageModbusRegs
        {
            get => TheModel.RWPageModbusRegItems;
            set
            {
                TheModel.RWPageModbusRegItems = value;
                OnPropertyChanged("RWPageModbusRegs");
            }
        }

        public ObservableCollection<DataPoint> DemoDispData1 { get; set; }
        public ObservableCollection<DataPoint> DemoDispData2 { get; set; }
        public ObservableCollection<DataPoint> DemoDispData3 { get; set; }

        /// <summary>
        /// Items source shared by every graph series. PollModBus adds points to it on the main
        /// thread, and UpdateForChangedSeries clears it when the series changes.
        /// </summary>
        public ObservableCollection<DataPoint> ChartData { get; set; }

        public List<DevDataItems> DevDataItemsCol { get => _devDataItemsCol;
            set {
                _devDataItemsCol = value;
                OnPropertyChanged("DevDataItemsCol");
            } }

        public bool ConnectingToDev { get => _connectingToDev;
            set
            {
                _connectingToDev = value;
                OnPropertyChanged("ConnectingToDev");
            }
        }

        public bool FindingSID { get => _findingSID;
            set
            {
                _findingSID = value;
                OnPropertyChanged("FindingSID");
            }
        }

        public bool ShowSpinnerOnConfigPage { get => _showSpinnerOnConfigPage;
            set
            {
                _showSpinnerOnConfigPage = value;
                OnPropertyChanged("ShowSpinnerOnConfigPage");
            }
        }

        public bool ShowWriteButton { get => _showWriteButton; 
            set
            {
                _showWriteButton = value;
                OnPropertyChanged("ShowWriteButton");
            }    
        }
        public bool ShowReadButton { get => _showReadButton;
            set
            {
                _showReadButton = value;
                OnPropertyChanged("ShowReadButton");
            }
        }
        public bool ShowDisConnButton { get => _showDisConnButton;
            set
            {
                _showDisConnButton = value;
                OnPropertyChanged("ShowDisConnButton");
            }
        }
        public bool ShowConnectButton {get => _showConnectButton;
            set
            {
                _showConnectButton = value;
                OnPropertyChanged("ShowConnectButton");
            }
        }
        public bool Connected { get => _connected;
            set
            {
                _connected = value;
                OnPropertyChanged("Connected");
            }
        }
        public string RWHPageHeaderText { get => _readWriteHeaderText;
            set
            {
                _readWriteHeaderText = value;
                OnPropertyChanged("RWHPageHeaderText");
            }
        }

        public bool UsingReadWrite { get => _usingReadWrite;
            set
            {
                _usingReadWrite = value;
                OnPropertyChanged("UsingReadWrite");
            }
        }
        public bool UsingGraph { get => _usingGraph;
            set
            {
                _usingGraph = value;
                OnPropertyChanged("UsingGraph");
            }
        }
        public bool UsingTable { get => _usingTable;
            set
            {
                _usingTable = value;
                OnPropertyChanged("UsingTable");
            }
        }

        public bool YTitleIsRef { get => _yTitleIsRef;
            set
            {
                _yTitleIsRef = value;
                OnPropertyChanged("YTitleIsRef");
            }
        }
        public bool ChartTitleIsRef { get => _chartTitleIsRef;
            set
            {
                _chartTitleIsRef = value;
                OnPropertyChanged("ChartTitleIsRef");
            }
        }
        public bool PollOnceVis { get => _pollOnceVis;
            set
            {
                _pollOnceVis = value;
                OnPropertyChanged("PollOnceVis");
            }
        }

        public string StartModbusReadRegsVal { get => _startModbusReadRegsVal;
            set
            {
                _startModbusReadRegsVal = value;
                OnPropertyChanged("StartModbusReadRegsVal");
            }
        }

        public int ReadStepperVal { get => _readStepperVal; 
            set
            {
                _readStepperVal = value;
                OnPropertyChanged("ReadStepperVal");
            }
        }

        public string StartModbusWriteRegsVal { get => _startModbusWriteRegsVal; 
            set
            {
                _startModbusWriteRegsVal = value;
                OnPropertyChanged("StartModbusWriteRegsVal");
            }
        }

        public int WriteStepperVal { get => _writeStepperVal;
            set {
                _writeStepperVal = value;
                OnPropertyChanged("WriteStepperVal");
            }
        }

        public List<string> SeriesNames { get => _seriesNames; 
            set
            {
                _seriesNames = value;
                OnPropertyChanged("SeriesNames");
            }
        }

        /// <summary>
        /// Setting a series swaps the chart's series and axis at once through
        /// UpdateForChangedSeries, so curChart must already be set; a null value changes nothing on
        /// the chart.
        /// </summary>
        public string SelectedSeries { get => _selectedSeries;
            set
            {
                _selectedSeries = value;
                OnPropertyChanged("SelectedSeries");
                UpdateForChangedSeries();
            }
        }
        public bool ShowBootLoadTile { get => _showBootLoadTile;
            set
            {
                _showBootLoadTile = value;
                OnPropertyChanged("ShowBootLoadTile");
            }
        }

        public CommsLibNetX.Comms CommsIfc { get => _commsIfc; 
            set
            {
                _commsIfc = value;
                OnPropertyChanged("CommsIfc");
            }
        }
        #endregion Public NonAlias properties

        #region Commands
        public ICommand TapOnAllParamsGroup { get; private set; }

        public ICommand BackFromConfigPageCMD { get; private set; }
        public ICommand DisconnectCMD { get; private set; }
        public ICommand WatchCommsCmd { get; private set; }
        public ICommand OpenSetupCommand { get; private set; }
        public ICommand OpenDataViewsCommand { get; private set; }
        public ICommand OpenDemoCommand { get; private set; }
        public ICommand OpenParamsCommand { get; private set; }
        public ICommand BootLoadCommand { get; private set; }
        public ICommand LoadedChartWindow { get; private set; }
        public ICommand LoadedTableGraphWindow { get; private set; }
        public ICommand LoadedMainPage { get; private set; }
        public ICommand LoadedBootLoadPageCMD { get; private set; }
        public ICommand SeriesSelectedCMD { get; private set; }
        public ICommand ConnectCMD { get; private set; }
        public ICommand StartConnectCMD { get; private set; }
        public ICommand RefreshPortsCMD { get; private set; }
        public ICommand FindSIDCMD { get; private set; }
        public ICommand SetSIDCMD { get; private set; }
        public ICommand WriteConfigDataCMD { get; private set; }
        public ICommand WriteDataItemsCMD { get; private set; }
        public ICommand ReadConfigDataCMD { get; private set; }
        public ICommand FactoryResetCMD { get; private set; }
        public ICommand UpgradeSWCmd { get; private set; }
        public ICommand SaveCMD { get; private set; }
        public ICommand LoadCMD { get; private set; }
        public ICommand ExitCMD { get; private set; }
        public ICommand AboutCMD { get; private set; }
        public ICommand LicenseCMD { get; private set; }
        public ICommand HelpFileCMD { get; private set; }
        public ICommand PollOnceCMD { get; private set; }
        public ICommand StartPollingCMD { get; private set; }
        public ICommand StopPollingCMD { get; private set; }
        public ICommand ReadModbusRegsCMD { get; private set; }
        public ICommand WriteModbusRegsCMD { get; private set; }
        public ICommand ReadWriteModbusRegsCMD { get; private set; }
        public ICommand WriteModbus_RWPageCMD { get; private set; }
        public ICommand ReadModbus_RWPageCMD { get; private set; }
        public ICommand RWModbusPageLoaded { get; private set; }
        public ICommand LoadedAllParamsPageCMD { get; private set; }
        public ICommand CollapseAllParamsGroupsCMD { get; private set; }
        #endregion Commands

        #region Constructor
        public MainViewModel()
        {
            // Every step runs inside one try. An exception is sent to Sentry, and the instance is
            // left with whatever was set before the failing step.
            try
            {
                ShowFactoryReset = true;
                _pollingOnce = false;
                ShowBootLoadTile = false;
                ShowBTLoadProgBar = false;
                gregBus = null;
                TheModel = new MainModel();
                Connected = false;
                UsingGraph = false;
                UsingTable = false;
                UsingReadWrite = false;
                // One comms object lasts for the instance's life; SetupModBus, GregBus and the
                // Utils helpers all receive this same object.
                _commsIfc = new CommsLibNetX.Comms();
                _brushes = new Dictionary<string, Brush>();
                _brushes.Add("Red", new SolidColorBrush(Microsoft.Maui.Graphics.Colors.Red));
                _brushes.Add("Yellow", new SolidColorBrush(Microsoft.Maui.Graphics.Colors.Yellow));
                _brushes.Add("Green", new SolidColorBrush(Microsoft.Maui.Graphics.Colors.Green));
                _pollingTime = 1000;
                ReadStepperVal = 1;
                WriteStepperVal = 1;
                //Read AppData folder
                AppDataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                _configData = new List<DeviceHeaderItem>();
                _allParamsData = new ObservableCollection<DataItemDispRow>();
                _indData = new List<IndItemData>();
                chartSeriesDict = new Dictionary<string, SeriesData>();
                HiddenAllParamsGroups = new List<DataItemDispRowGrp>();
                AllParamsGroups = new ObservableCollection<DataItemDispRowGrp>();
                TableData = new ObservableCollection<TableDataRow>();
                DevDataItemsCol = new List<DevDataItems>();
                DemoDispData1 = new ObservableCollection<DataPoint>();
                DemoDispData2 = new ObservableCollection<DataPoint>();
                DemoDispData3 = new ObservableCollection<DataPoint>();
                ChartData = new ObservableCollection<DataPoint>();
                DemoBitLens = new List<int>();
                DemoModbusAddrs = new List<uint>();
                DemoScaleFactors = new List<double>();
                DemoPointLabels = new List<string>();
                GraphListToPoll = new List<DevDataItem>();
                TableListToPoll = new List<DevDataItem>();
                IndListToPoll = new List<DevDataItem>();
                RWPageModbusList = new List<DevDataItem>();
                SeriesNames = new List<string>();
                // numClasses is static, so the count carries across instances.
                numClasses++;
                _thisClassNum = numClasses;
                ShowSpinnerOnConfigPage = false;
                ConnectingToDev = false;
                FindingSID = false;
                ShowWriteButton = true;
                ShowReadButton = true;
                ShowDisConnButton = true;
                ShowConnectButton = true;
                ShowStartPollingButton = true;
                ShowStopPollingButton = false;
                _assembly = Assembly.GetExecutingAssembly();
                _asmPath = _assembly.Location;
                _currentVersion = _assembly.GetName().Version;
                _curVersion = _currentVersion.ToString();

                var i = _curVersion.LastIndexOf('.');
                var vNum = _curVersion.Substring(0, i);

                TitleText = $"BellaNia Software {vNum}";


                // Each command wraps one Impl method below. The Command<object> ones receive the
                // control or group that the page passes as the command parameter.
                OpenSetupCommand = new Command(OpenSetupCommandImpl);
                OpenDataViewsCommand = new Command(OpenDataViewsCommandImpl);
                OpenDemoCommand = new Command(OpenDemoCommandImpl);
                OpenParamsCommand = new Command(OpenParamsCommandImpl);
                BootLoadCommand = new Command(BootLoadCommandImpl);
                LoadedChartWindow = new Microsoft.Maui.Controls.Command<object>(LoadedChartWindowImpl);
                LoadedAllParamsPageCMD = new Microsoft.Maui.Controls.Command<object>(LoadedAllParamsPageCMDImpl);
                CollapseAllParamsGroupsCMD = new Command(CollapseAllParamsGroupsCMDImpl);
                LoadedTableGraphWindow = new Microsoft.Maui.Controls.Command<object>(LoadedTableGraphWindowImpl);
                LoadedMainPage = new Command(LoadedMainPageCmdImpl);
                LoadedBootLoadPageCMD = new Command(LoadedBootLoadPageCMDImpl);
                ConnectCMD = new Command(ConnectCMDImpl);
                RefreshPortsCMD = new Command(RefreshPortsCMDImpl);
                FindSIDCMD = new Command(FindSIDCMDImpl);
                SetSIDCMD = new Command(SetSIDCMDImpl);
                StartConnectCMD = new Command(StartConnectCMDImpl);
                WriteConfigDataCMD = new Command(WriteConfigDataCMDImpl);
                FactoryResetCMD = new Command(FactoryResetCMDImpl);
                WriteDataItemsCMD = new Command(WriteDataItemsCMDImpl);
                TapOnAllParamsGroup = new Microsoft.Maui.Controls.Command<object>(TapOnAllParamsGroupImpl);
                SeriesSelectedCMD = new Command(SeriesSelectedCMDImpl);
                ReadConfigDataCMD = new Command(ReadDataFromDeviceImpl);
                UpgradeSWCmd = new Command(AppUpdateCMDImpl);
                SaveCMD = new Command(SaveCMDImpl);
                LoadCMD = new Command(LoadCMDImpl);
                ExitCMD = new Command(ExitCMDImpl);
                AboutCMD = new Command(AboutCMDImpl);
                LicenseCMD = new Command(LicenseCMDImpl);
                HelpFileCMD = new Command(HelpFileCMDImpl);
                DisconnectCMD = new Command(DisconnectCMDImpl);
                WatchCommsCmd = new Command(WatchCommsCmdImpl);
                BackFromConfigPageCMD = new Command(BackFromConfigPageCMDImpl);
                PollOnceCMD = new Command(PollOnceCMDImpl);
                StartPollingCMD = new Command(StartPollingCMDImpl);
                StopPollingCMD = new Command(StopPollingCMDImpl);
                ReadModbusRegsCMD = new Command(ReadModbusRegsCMDImpl);
                WriteModbusRegsCMD = new Command(WriteModbusRegsCMDImpl);
                ReadWriteModbusRegsCMD = new Command(ReadWriteModbusRegsCMDImpl);
                RWModbusPageLoaded = new Command(RWModbusPageLoadedImpl);
                ReadModbus_RWPageCMD = new Command(ReadModbus_RWPageCMDImpl);
                WriteModbus_RWPageCMD = new Command(WriteModbus_RWPageCMDImpl);
                // ParityList must exist before ParitySelection is set. The chosen text becomes a
                // Parity value through Utils.StrToParity wherever a port is configured.
                ParityList = new string[5] { "None", "Odd", "Even", "Mark", "Space" };
                ParitySelection = "None";
                // SerialPortList must be created before RefreshPortsCMDImpl fills it and picks the
                // first port as CommPort.
                SerialPortList = new ObservableCollection<string>();
                RefreshPortsCMDImpl();
            
                BaudRateList = new ObservableCollection<string>
                {
                    "9600",
                    "19200",
                    "38400"
                };
                // The preset rate is the middle of the three offered rates.
                BaudRate = "19200";
                PollOnceVis = false;
                DispFormatStrs = new List<string> { "F0", "F1", "F2", "F3", "F4", "F5" };
                // One Info event per constructed instance records the launch, tagged with the OS
                // user name.
                var Eventinfo = new SentryEvent()
                {
                    Message = "Launched BellaNia Tool!",
                    Level = SentryLevel.Info
                };
                Eventinfo.SetTag("User", System.Environment.UserName);
                SentrySdk.CaptureEvent(Eventinfo);
            }
            catch (Exception e)
            {
                var expEvent = new SentryEvent()
                {
                    Message = "Exception in constructor",
                    Level = SentryLevel.Error,
                };
                expEvent.SetTags(new KeyValuePair<string, string>[]{
                       new KeyValuePair<string, string>("User", System.Environment.UserName)
                });
                SentrySdk.CaptureEvent(expEvent);
                SentrySdk.CaptureException(e);
            }
        }

        ~MainViewModel()
        {
        }
        /// <summary>
        /// Pauses the traffic timer without disposing it. trafficTimer is created in TryToConnect,
        /// so a connect attempt must have run first.
        /// </summary>
        public void TurnOffTrafficTimer()
        {
            trafficTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        /// <summary>
        /// Opens the port, reads the device ID, and loads the matching description file and the
        /// device values. Returns "true" when everything loaded. Returns "suppress" when a legacy
        /// device was found and its page is already shown, so the caller shows no failure alert.
        /// Returns "false" whenever an XML error was reported during this attempt, and "fail"
        /// otherwise.
        /// </summary>
        private async Task<string> TryToConnect(string userSID)
        {
            // fail is the default, so any path that neither finishes loading nor finds a legacy
            // device reports failure to the caller.
            string retval = "fail";
            bool clickSuccess = false;
            _xmlError = false;
            try
            {
                // An empty SID means slave 1. A non-numeric SID throws, and the catch below
                // reports it as a failed connect.
                SlaveIDVal = string.IsNullOrEmpty(userSID) ? 1 : int.Parse(userSID);
                // Without a baud rate or a port the bus is never opened. clickSuccess stays false,
                // and the method goes straight to the timer setup at the end.
                if (!string.IsNullOrEmpty(BaudRate) && !string.IsNullOrEmpty(CommPort))
                {
                    // The baud text is parsed here; text that is not a number throws and lands in
                    // the catch below as a failed setup.
                    clickSuccess = await SetupModBus(int.Parse(BaudRate), CommPort, Utils.StrToParity(ParitySelection), SlaveIDVal);
                }
            }
            catch (Exception e)
            {
                clickSuccess = false;
                // Setup failures are reported to Sentry with the OS user name as a tag, and the
                // attempt then ends as a failed connect.
                var expEvent = new SentryEvent()
                {
                    Message = "Exception while trying to connect setting up Modbus",
                    Level = SentryLevel.Error,
                };
                expEvent.SetTags(new KeyValuePair<string, string>[]{
                       new KeyValuePair<string, string>("User", System.Environment.UserName)
                });
                SentrySdk.CaptureEvent(expEvent);
                SentrySdk.CaptureException(e);
            }
            
            if(clickSuccess)
            {
                try
                {
                    // GetDeviceID returns 0 both when the reply is null and when the read throws.
                    // Zero is therefore treated as no ID, and the legacy check follows.
                    var devID = await GetDeviceID(SlaveIDVal);
                    // DeviceName shows the numeric ID as text, including 0 when the read failed.
                    DeviceName = devID.ToString();
                    if (devID != 0)
                    {
                        Connected = true;
                        // These reader settings send every XML problem to XmlReader_ErrorHandler,
                        // which sets _xmlError for the return value at the end of this method.
                        var moddSerializer = new LxSerializer<ModdElm>();
                        var moddReaderSettings = new LxReaderSettings();
                        moddReaderSettings.ErrorHandler = XmlReader_ErrorHandler;
                        var asmDir = Path.GetDirectoryName(_asmPath);
                        // Each line of moddlookup.txt is a device ID, a comma and a quoted file
                        // name, e.g. 12345,"sensor.xml". A repeated ID makes Dictionary.Add throw,
                        // and the catch below reports it. Paths are relative to the assembly's
                        // folder.
                        var lines = File.ReadAllLines(Path.Combine(asmDir, "XMLs", "moddlookup.txt"));
                        var lookupList = new Dictionary<int, string>();
                        foreach (var line in lines)
                        {
                            var tmpArr = line.Split(',');
                            var fileName = tmpArr[1].Trim('"');
                            lookupList.Add(int.Parse(tmpArr[0]), fileName);
                        }

                        // A device ID that is not in the lookup file shows an alert and leaves
                        // retval at fail.
                        if ((lookupList.Keys.Count > 0) && lookupList.Keys.Contains(devID))
                        {
                            var combinedPath = Path.Combine(asmDir, "XMLs", lookupList[devID]);
                            // Deserialize fills moddElm, which ReadDataFromDevice reads next. A
                            // terminal XML error throws out of here into the catch below.
                            moddElm = moddSerializer.Deserialize(combinedPath, moddReaderSettings);
                            if (moddElm.Icon != null)
                            {
                                var iconFileName = moddElm.Icon.Filename;
                            }
                            // ReadDataFromDevice reads the header, types, items and parameter list
                            // from the device, and its result alone decides between true and fail
                            // here.
                            var success = await ReadDataFromDevice(SlaveIDVal);
                            // For these two device IDs the boot-load tile is shown as well.
                            if (devID.Equals(815361) || devID.Equals(815277))
                            {
                                ShowBootLoadTile = true;
                            }
                            // true is returned only when ReadDataFromDevice succeeded; an XML
                            // error reported during deserialization still turns the final result
                            // into false.
                            retval = success ? "true" : "fail";
                        }
                        else
                        {
                            var foundTypeStr = $"Could not find the MODD file for the device: {devID}";
                            await Application.Current.MainPage.DisplayAlert("No MODD file found", foundTypeStr, "Dismiss");
                        }
                    }
                    else if(await CheckForLegacyDevice(SlaveIDVal))
                    {
                        // A device that gives no ID but still answers a one-register read at
                        // address 0 is treated as legacy. The raw register page opens, and the
                        // caller is told to suppress its own failure alert.
                        var foundTypeStr = $"Found Legacy Device, Will show default Modbus screen.";
                        await Application.Current.MainPage.DisplayAlert("Found Legacy Device", foundTypeStr, "Dismiss");
                        retval = "suppress";
                        //Initialze regs so they aren't null
                        ModbusRegsWrite = new List<ModbusRegItem>();
                        ModbusRegsRead = new List<ModbusRegItem>();
                        // Both raw register pages start at register 1 with a count of 1.
                        StartModbusReadRegsVal = "1";
                        ReadStepperVal = 1;
                        StartModbusWriteRegsVal = "1";
                        WriteStepperVal = 1;
                        await Shell.Current.GoToAsync("ModbusRegsPage");
                    }
                    else
                    {
                        var foundTypeStr = $"Failed to read Device ID, Check Comms port.";
                        await Application.Current.MainPage.DisplayAlert("Failed to read", foundTypeStr, "Dismiss");
                    }
                }
                catch (Exception e)
                {
                    var expEvent = new SentryEvent()
                    {
                        Message = "Exception while trying to connect",
                        Level = SentryLevel.Error,
                    };
                    expEvent.SetTags(new KeyValuePair<string, string>[]{
                       new KeyValuePair<string, string>("User", System.Environment.UserName)
                    });
                    SentrySdk.CaptureEvent(expEvent);
                    SentrySdk.CaptureException(e);
                }
            }
            // Both timers are created disabled on every attempt, successful or not, so the polling
            // and traffic commands always find a timer to change afterwards. A new attempt
            // replaces the timers of the earlier one.
            dataTimer = new System.Threading.Timer(TimerTask, null, Timeout.Infinite, Timeout.Infinite);
            trafficTimer = new System.Threading.Timer(TrafficDataTimerCallBack, null, Timeout.Infinite, Timeout.Infinite);

            // _xmlError is cleared at the start of each attempt, so only an XML error reported
            // during this one returns "false".
            return _xmlError ? "false" : retval;
        }

        public void ExeOnMainThread(Action oper)
        {
            // _uiDispatcher is set only once the main page has loaded; before that the platform's
            // main thread is used.
            if (_uiDispatcher == null)
            {
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    oper();
                });
            }
            else
            {
                _uiDispatcher.Dispatch(oper);
            }
        }
        #endregion Constructor
        #region Local Methods (Private)
        /// <summary>
        /// Reads two holding registers at protocol address 631 and joins them, first register high,
        /// into the device ID. It returns 0 on a null reply or on any exception, which is sent to
        /// Sentry.
        /// </summary>
        private async Task<int> GetDeviceID(int slaveID)
        {
            var devID = 0;
            var returnedModDat = new List<byte>();
            
            try
            {
                // Waits for a running poll cycle to finish so this request and the poll do not use
                // the bus at the same time. It blocks the calling thread in 10 ms steps, and
                // PollModBus clears the flag at the end of each cycle.
                while (IsPolling)
                {
                    Thread.Sleep(10);
                }
                _usingModbus = true;
                // This address is passed as is; description items, by contrast, subtract 40001
                // from their 4xxxx address before reading.
                returnedModDat = _modBusDev.ReadModbusHoldingRegs(slaveID, 631, 2);
                _usingModbus = false;
                if (returnedModDat != null)
                {
                    // In a Modbus RTU reply, bytes 0 to 2 are slave, function and byte count, so
                    // register data starts at index 3, high byte first. With registers holding 1
                    // and 2 the ID is 1 × 65536 + 2 = 65538.
                    var numH = returnedModDat[3] * 256 + returnedModDat[4];
                    var numL = returnedModDat[5] * 256 + returnedModDat[6];
                    devID = numH * 65536 + numL;
                }
            }
            catch(Exception e)
            {
                var expEvent = new SentryEvent()
                {
                    Message = "Exception while trying to read device ID",
                    Level = SentryLevel.Error,
                };
                expEvent.SetTags(new KeyValuePair<string, string>[]{
                       new KeyValuePair<string, string>("User", System.Environment.UserName)
                });
                SentrySdk.CaptureEvent(expEvent);
                SentrySdk.CaptureException(e);
            }
            
            return devID;
        }
        /// <summary>
        /// Treats the device as legacy when a one-register read at address 0 gets any reply at all.
        /// A null reply or an exception gives false.
        /// </summary>
        private async Task<bool> CheckForLegacyDevice(int slaveID)
        {
            var retval = false;
            var returnedModDat = new List<byte>();

            try
            {
                while (IsPolling)
                {
                    Thread.Sleep(10);
                }
                _usingModbus = true;
                returnedModDat = _modBusDev.ReadModbusHoldingRegs(slaveID, 0, 1);
                _usingModbus = false;
                if (returnedModDat != null)
                {
                    retval = true;
                }
            }
            catch (Exception e)
            {
                var expEvent = new SentryEvent()
                {
                    Message = "Exception while trying to read device ID",
                    Level = SentryLevel.Error,
                };
                expEvent.SetTags(new KeyValuePair<string, string>[]{
                       new KeyValuePair<string, string>("User", System.Environment.UserName)
                });
                SentrySdk.CaptureEvent(expEvent);
                SentrySdk.CaptureException(e);
            }

            return retval;
        }
        /// <summary>
        /// Hides the write, read and disconnect buttons and shows the spinner, then does the
        /// blocking device reads on a pool thread and restores the buttons afterwards. It returns
        /// false when the header read or the parameter read fails, or when the data types could not
        /// be read.
        /// </summary>
        private async Task<bool> ReadDataFromDevice(int slaveID)
        {
            var retval = false;
            ShowWriteButton = false;
            ShowReadButton = false;
            ShowDisConnButton = false;
            ShowSpinnerOnConfigPage = true;
            // The work runs on a pool thread, so the UI keeps drawing the spinner while the serial
            // reads block.
            await Task.Run(() =>
            {
                // Header items are read first; if they fail, nothing else is read and false is
                // returned.
                retval = ProcessDevHdrItems(slaveID);
                if (retval)
                {
                    retval = ProcessDataTypesInMODD();
                    if (retval)
                    {
                        // The item tree is rebuilt from scratch on every read, so a repeated Read
                        // command does not duplicate items.
                        if (DevDataItemsCol.Count > 0)
                        {
                            DevDataItemsCol.Clear();
                        }
                        //Now Process Data Items
                        foreach (var dataItemCol in moddElm.Dataitemss)
                        {
                            var curDataItemCol = new DevDataItems();
                            // Null names, IDs and descriptions become empty strings, so later
                            // Equals and Contains calls on them do not meet null.
                            curDataItemCol.Name = dataItemCol.Name == null ? "" : dataItemCol.Name;
                            curDataItemCol.Id = dataItemCol.Id == null ? "" : dataItemCol.Id;
                            curDataItemCol.Description = dataItemCol.Description == null ? "" : dataItemCol.Description;
                            // The collection's condition is copied with its value as text.
                            // BuildAllParamsDisplayList later shows the collection only when the
                            // referenced item currently holds that value.
                            if(dataItemCol.Condition != null)
                            {
                                var curCond = new ItemCondition();
                                curCond.IDRef = dataItemCol.Condition.Idref;
                                curCond.Value = dataItemCol.Condition.Value1.ToString();
                                curDataItemCol.AddCond(curCond);
                            }
                            foreach (var dataItem in dataItemCol.Dataitems)
                            {
                                var curItem = new DevDataItem();
                                curItem.ID = dataItem.Id;
                                curItem.Name = dataItem.Name;
                                curItem.Description = dataItem.Description == null ? "" : dataItem.Description;
                                curItem.ModbusAddr = dataItem.ModbusAddr;
                                curItem.AccessRights = dataItem.AccessRights;
                                curItem.AccessLevel = dataItem.Accesslevel;
                                // Defaults: big endian, no upper or lower limit (double.MaxValue
                                // and double.MinValue), bit length 0, bit position -1 for the
                                // whole value, and empty format and units. GetValueFromModbus
                                // tests for bit position -1 to skip bit masking.
                                curItem.Endian = dataItem.Endian == null ? "big" : dataItem.Endian;
                                curItem.MaxVal = dataItem.MaxVal == null ? double.MaxValue : (double)dataItem.MaxVal;
                                curItem.MinVal = dataItem.MinVal == null ? double.MinValue : (double)dataItem.MinVal;
                                curItem.ScaleFactor = dataItem.Scale;
                                curItem.BitLen = dataItem.Bitlength == null ? 0 : (int)dataItem.Bitlength;
                                curItem.BitPos = dataItem.Bitposition == null ? -1 : (int)dataItem.Bitposition;
                                curItem.DispFormat = dataItem.Format == null ? "" : dataItem.Format;
                                curItem.Units = dataItem.Units == null ? "" : dataItem.Units;
                                curItem.NumRegs = dataItem.Numregs;
                                //Handle DataTypeRef(s)
                                if (dataItem.Datatype != null)
                                {
                                    // A single plain datatype becomes one reference with a null
                                    // condition, which later code treats as the unconditional
                                    // type.
                                    curItem.DataTypes.Add(new DataTypeRef(dataItem.Datatype, "", null));
                                }
                                else //Multiple non-default DataTypes
                                {
                                    // Each alternative type carries the condition under which it
                                    // applies. FindDataTypeFromCond later picks the first whose
                                    // condition matches the device.
                                    foreach (var dataTypes in dataItem.Datatypes1)
                                    {
                                        var condOnDataType = new ItemCondition();
                                        condOnDataType.IDRef = dataTypes.Condition.Idref;
                                        condOnDataType.Value = dataTypes.Condition.Value1.ToString();
                                        curItem.DataTypes.Add(new DataTypeRef(dataTypes.Datatyperef.DatatypeId, dataTypes.Datatyperef.DatatypeId,condOnDataType));
                                    }

                                }
                                //Process SingleValues if any
                                if ((dataItem.Singlevalues != null) && (dataItem.Singlevalues.Count > 0))
                                {
                                    // Single values map display text to a number; a repeated text
                                    // makes Dictionary.Add throw.
                                    var newSingleValueList = new Dictionary<string, int>();
                                    var newSingleValueDispStrs = new List<string>();
                                    foreach (var singleValue in dataItem.Singlevalues)
                                    {
                                        newSingleValueList.Add(singleValue.Text, (int)singleValue.Val);
                                        newSingleValueDispStrs.Add(singleValue.Text);
                                    }
                                    curItem.SingleValuesDict = newSingleValueList;
                                    curItem.SingleValDispStrs = newSingleValueDispStrs;
                                }
                                //Add currItem to DataItemsCol
                                curDataItemCol.AddItems(curItem);
                            }
                            DevDataItemsCol.Add(curDataItemCol);
                        }

                    }
                    //Now we have to get all data for Demo page(s)
                    if (moddElm.Demo != null)
                    {
                        // Demo elements are read whenever the header read succeeded, even when the
                        // data-type pass failed.
                        if(moddElm.Demo.Uielements != null)
                        {
                            var TmpIndData = new List<IndItemData>();
                            // The indicator poll list is rebuilt on each read. The graph, table
                            // and read-write setup, by contrast, runs only while its Using flag is
                            // still false.
                            IndListToPoll.Clear();
                            foreach (var element in moddElm.Demo.Uielements.Uielements)
                            {
                                if (element.Type.Equals("graph"))
                                {
                                    // Only the first graph element is set up. UsingGraph stays
                                    // true until CleanupForDisconnect, so later graph elements and
                                    // later reads skip this block.
                                    if (!UsingGraph)
                                    { 
                                        UsingGraph = true;
                                        GraphListToPoll.Clear();
                                        chartSeriesDict.Clear();
                                        SeriesNames.Clear();
                                        DemoChartLabel = element.Title;
                                        DemoXAxisLabel = element.Xaxis.Title;
                                        DemoYAxisLabel = element.Yaxis.Title;
                                        // An @ in the Y-axis title means the titles come from a
                                        // device value. The title then names a variable and its
                                        // choices in the form GetVarNameAndVals parses.
                                        if (DemoYAxisLabel.Contains("@"))
                                        {
                                            YTitleIsRef = true;
                                            ChartTitleIsRef = true;
                                            if (DemoYAxisLabel.Contains("@ser"))
                                            {
                                                // With @ser the first series' title supplies the
                                                // variable reference; UpdateChartTitles then reads
                                                // it from the device at once.
                                                DemoYAxisLabel = element.Yaxis.Seriess[0].Title;
                                                if (DemoYAxisLabel.Contains('@'))
                                                {
                                                    //Add Ref to the lookup dictionary
                                                    GetVarNameAndVals(DemoYAxisLabel, out string varName, out Dictionary<int, string> newKeyVarList);
                                                    // Add throws if the variable is already present.
                                                    // CleanupForDisconnect empties refListByID, so the
                                                    // next connection can add it again.
                                                    TheModel.refListByID.Add(varName, newKeyVarList);
                                                    UpdateChartTitles(varName);
                                                }
                                            }
                                        }
                                        // Every series gets its own LineSeries bound to the same
                                        // ChartData collection. Only one is on the chart at a
                                        // time, chosen through SelectedSeries.
                                        foreach (var series in element.Yaxis.Seriess)
                                        {
                                            var curItemID = series.Val;
                                            SeriesNames.Add(curItemID);
                                            // A series whose item ID is not found still gets a
                                            // chart series and a name, but it is never polled.
                                            var curItem = FindDataItem(curItemID);
                                            if (curItem != null)
                                            {
                                                GraphListToPoll.Add(curItem);
                                            }
                                            var curSeries = new LineSeries();
                                            curSeries.SetBinding(LineSeries.ItemsSourceProperty, new Binding("ChartData"));
                                            curSeries.ValueBinding = new PropertyNameDataPointBinding("YValue");
                                            curSeries.CategoryBinding = new PropertyNameDataPointBinding("TimeVal");
                                            var curSeriesData = new SeriesData();
                                            curSeriesData.theSeries = curSeries;
                                            curSeriesData.RangeSetForYAxis = false;
                                            // The Y range is used only when both a minimum and a
                                            // maximum are given.
                                            if(series.Rangemin != null)
                                            {
                                                if(series.Rangemax != null)
                                                {
                                                    curSeriesData.RangeSetForYAxis = true;
                                                    curSeriesData.rangeMin = (float)series.Rangemin;
                                                    curSeriesData.rangeMax = (float)series.Rangemax;

                                                }

                                            }
                                            if (string.IsNullOrEmpty(series.Title))
                                            {
                                                curSeriesData.Title = "";
                                            }
                                            else
                                            {
                                                curSeriesData.Title = series.Title;
                                                // Any non-empty title is parsed as a reference. The
                                                // variable is added to refListByID only once, by
                                                // whichever series names it first.
                                                GetVarNameAndVals(curSeriesData.Title, out string varName, out Dictionary<int, string> newKeyVarList);
                                                curSeriesData.VarRef = varName;
                                                if (!TheModel.refListByID.Keys.Contains(varName))
                                                {
                                                    TheModel.refListByID.Add(varName, newKeyVarList);
                                                }
                                            }
                                            // Keyed by item ID; two series on the same item would
                                            // make Add throw.
                                            chartSeriesDict.Add(curItemID, curSeriesData);
                                        }
                                    }
                                }
                                else if (element.Type.Equals("table"))
                                {
                                    if (!UsingTable)
                                    {
                                        // The table is set up only for the first table element, as
                                        // with the graph.
                                        UsingTable = true;
                                        TableData.Clear();
                                        TableListToPoll.Clear();
                                        DemoTableTitle = element.Title;
                                        //Add to list to poll when polling.
                                        foreach (var input in element.Inputs)
                                        {
                                            // Table inputs whose item is not found are left out of
                                            // polling.
                                            var curItem = FindDataItem(input.Val);
                                            if (curItem != null)
                                            {
                                                TableListToPoll.Add(curItem);
                                            }
                                        }
                                    }
                                }
                                else if (element.Type.Equals("indicator"))
                                {
                                    //Read from device
                                    var returnedModDat = new List<byte>();
                                    // Each indicator is read once here to give its starting
                                    // colour. PollModBus later rereads it through IndListToPoll,
                                    // whose order matches the order of entries added to the
                                    // indicator list here.
                                    var curItem = new IndItemData();
                                    var refItem = FindDataItem(element.Inputs[0].Val);
                                    IndListToPoll.Add(refItem);
                                    //Read indicator data here
                                    while (IsPolling)
                                    {
                                        Thread.Sleep(10);
                                    }
                                    _usingModbus = true;
                                    // The register count is BitLen / 16, so a 16-bit item reads
                                    // one register; only the first register's value is used.
                                    returnedModDat = _modBusDev.ReadModbusHoldingRegs(slaveID, (int)refItem.ModbusAddr - 40001, (byte)(refItem.BitLen / 16));
                                    _usingModbus = false;
                                    var val = returnedModDat[3] * 256 + returnedModDat[4];
                                    curItem.Value = val.ToString();
                                    var numStates = element.Inputs[0].Numstates;
                                    // States are value:colour pairs separated by ';'. For example,
                                    // 0:Red;1:Green gives {0 → Red, 1 → Green}; the colour text
                                    // must be a key of _brushes.
                                    var indStates = element.Inputs[0].States.Split(new char[] { ';' });
                                    var indStateList = new Dictionary<int, string>();
                                    foreach (var indState in indStates)
                                    {
                                        var indSplit = indState.Split(new char[] { ':' });
                                        indStateList.Add(int.Parse(indSplit[0]), indSplit[1]);
                                    }
                                    curItem.IndStates = indStateList;
                                    //Look for match to int
                                    var colorName = "";
                                    foreach (var curState in indStateList)
                                    {
                                        if (curState.Key == val)
                                        {
                                            colorName = curState.Value;
                                            break;
                                        }
                                    }
                                    curItem.NumStates = numStates;
                                    curItem.Name = element.Title;
                                    // A value with no matching state shows red.
                                    curItem.FillColor = (!string.IsNullOrEmpty(colorName)) ? _brushes[colorName] : _brushes["Red"];
                                    TmpIndData.Add(curItem);
                                }
                                else if(element.Type.ToLower().Equals("readwrite"))
                                {
                                    //Only use to make sure read/write exists in moddfile then for polling.
                                    if (!UsingReadWrite)
                                    {
                                        // Read-write setup keeps only items whose access rights
                                        // are not ro in any case. The list feeds
                                        // ReadModbus_RWPageCMDImpl and WriteModbus_RWPageCMDImpl.
                                        UsingReadWrite = true;
                                        RWPageModbusRegs = new List<ModbusRegItem>();
                                        RWHPageHeaderText = element.Title;
                                        //Add to list to poll when polling.
                                        foreach (var input in element.Inputs)
                                        {
                                            var curItem = FindDataItem(input.Val);
                                            if (curItem != null)
                                            {
                                                if(curItem.AccessRights.ToLower() != "ro")
                                                {
                                                    RWPageModbusList.Add(curItem);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // IndData keeps its earlier value when the description has no
                            // indicators.
                            if (TmpIndData.Count > 0)
                            {
                                IndData = TmpIndData;
                            }
                        }
                    }
                    // A failed data-type pass stays a failure after the list is built.
                    retval = BuildAllParamsDisplayList(slaveID) && retval;
                }
            });
            // Buttons and spinner are restored only after the whole read has finished.
            ShowWriteButton = true;
            ShowReadButton = true;
            ShowDisConnButton = true;
            ShowSpinnerOnConfigPage = false;
            return retval;
        }

        /// <summary>
        /// Reads the variable's current value from the device and uses it as a key into
        /// refListByID. The chosen text is split on '-', and parts 0 and 1 become the Y-axis and
        /// chart titles. For example, value 1 with entry 1;Temp-Temperature-T-C gives Y title Temp
        /// and chart title Temperature.
        /// </summary>
        private void UpdateChartTitles(string varName)
        {
            var curItem = FindDataItem(varName);
            if (curItem != null)
            {
                byte numRegs = 0;
                // Items under 16 bits still need one register; a 32-bit item reads 32 / 16 = 2.
                if (curItem.BitLen < 16)
                {
                    numRegs = 1;
                }
                else
                {
                    numRegs = (byte)(curItem.BitLen / 16);
                }
                while (IsPolling)
                {
                    Thread.Sleep(10);
                }
                _usingModbus = true;
                var returnedModDat = _modBusDev.ReadModbusHoldingRegs(SlaveIDVal, (int)curItem.ModbusAddr - 40001, numRegs);
                _usingModbus = false;
                var valueType = "";
                var dataType = curItem.DataTypes[0].ID;
                // The first type reference's ID is passed as the type name. The formatted result
                // is parsed back as an int, so the value must come out as a whole number to be a
                // dictionary key.
                var val = GetValueFromModbus(returnedModDat, dataType, curItem.DispFormat, curItem.ScaleFactor, curItem.BitPos, 1, out valueType);
                var dictRef = int.Parse(val);
                var newTitles = TheModel.refListByID[varName][dictRef].Split('-');
                DemoYAxisLabel = newTitles[0];
                DemoChartLabel = newTitles[1];
            }
        }

        /// <summary>
        /// Same lookup as UpdateChartTitles, but parts 2 and 3 of the entry become the row name and
        /// units. It neither waits on IsPolling nor sets _usingModbus, because its callers,
        /// PollModBus and BuildAllParamsDisplayList, already hold the bus.
        /// </summary>
        private void UpdateLastNameDetailsDuringPolling(string varName, out string lastName, out string lastUnits)
        {
            // Empty name and units are returned when the variable is not a known item.
            lastName = "";
            lastUnits = "";
            var curItem = FindDataItem(varName);
            if(curItem != null)
            {
                byte numRegs = 0;
                if (curItem.BitLen < 16)
                {
                    numRegs = 1;
                }
                else
                {
                    numRegs = (byte)(curItem.BitLen / 16);
                }
                var returnedModDat = _modBusDev.ReadModbusHoldingRegs(SlaveIDVal, (int)curItem.ModbusAddr - 40001, numRegs);
                var valueType = "";
                var dataType = curItem.DataTypes[0].ID;
                var val = GetValueFromModbus(returnedModDat, dataType, curItem.DispFormat, curItem.ScaleFactor, curItem.BitPos, 1, out valueType);
                var dictRef = int.Parse(val);
                var newTitles = TheModel.refListByID[varName][dictRef].Split('-');
                lastName = newTitles[2];
                lastUnits = newTitles[3];
            }
        }

        private void GetVarNameAndVals(string rawString, out string varName, out Dictionary<int,string> newKeyVarList) {
            var tmpArr = rawString.Split(':');
            //Remove @ from Var Name
            varName = tmpArr[0].Substring(1);
            //Fill remaining part of string w/ keys/vals
            var keyValues = tmpArr[1].Split(",");
            //Create dictionary
            newKeyVarList = new Dictionary<int, string>();
            foreach (var key in keyValues)
            {
                var splitForKeyVal = key.Split(';');
                newKeyVarList.Add(int.Parse(splitForKeyVal[0]), splitForKeyVal[1]);
            }
        }
        /// <summary>
        /// Any exception while reading the types gives false instead of throwing. The types replace
        /// those of any earlier device in TheModel.DataTypes, and FindDataTypeInList returns the
        /// first entry with a matching Id.
        /// </summary>
        private bool ProcessDataTypesInMODD()
        {
            var retVal = true;
            TheModel.DataTypes.Clear();
            try
            {
                if (moddElm.Datatypecollection != null)
                {
                    foreach (var curType in moddElm.Datatypecollection.Datatypes)
                    {
                        var newDataType = new DataTypeCls();
                        ProcessMODDDataTypes(curType, newDataType);
                        TheModel.DataTypes.Add(newDataType);
                    }
                }
            }
            catch (Exception)
            {
                retVal = false;
            }    
            return retVal;
        }
        /// <summary>
        /// Reads every visible item from the device and builds both the flat AllParamsData list and
        /// the grouped AllParamsGroups list, which hold the same row objects. _usingModbus is held
        /// for the whole pass. Collections whose condition does not match are left out, and rows
        /// are grouped by collection name, with unnamed collections under Individual Items.
        /// </summary>
        private bool BuildAllParamsDisplayList(int slaveID)
        {
            var retval = true;
            var curModbusReg = 0;
            var returnedModDat = new List<byte>();
            var tmpItemsData = new ObservableCollection<DataItemDispRow>();
            var allParamGroups = new List<DataItemDispRowGrp>();
            while (IsPolling)
            {
                Thread.Sleep(10);
            }
            // The bus is taken once here for every read below and released only after the lists
            // are published.
            _usingModbus = true;
            foreach (var dataItemCol in DevDataItemsCol)
            {
                bool makeItItems = false;
                // A collection without a condition is always shown; otherwise CompareCond compares
                // the referenced item's current value with the condition text.
                if(dataItemCol.itemCond == null)
                {
                    makeItItems = true;
                }
                else
                {
                    //check the condition
                    var devDataItem = FindDataItem(dataItemCol.itemCond.IDRef);
                    //Read Modbus
                    returnedModDat = _modBusDev.ReadModbusHoldingRegs(slaveID, (int)devDataItem.ModbusAddr - 40001, (byte)(devDataItem.BitLen / 16));
                    makeItItems = CompareCond(dataItemCol.itemCond);
                }
                if (makeItItems)
                {
                    //Check for Grp 
                    var grpName = string.IsNullOrEmpty(dataItemCol.Name) ? "Individual Items" : dataItemCol.Name;
                    // Collections with the same name share one group, found again among the groups
                    // built so far in this pass.
                    var useGrp = FindAllParamsGroup(grpName, allParamGroups);
                    if (useGrp == null)
                    {
                        useGrp = new DataItemDispRowGrp(grpName, new List<DataItemDispRow>());
                        // downarrow marks an expanded group; TapOnAllParamsGroupImpl and
                        // CollapseAllParamsGroupsCMDImpl test the icon name for it.
                        useGrp.GroupIcon = "downarrow.png";
                    }
                    // curItemCount counts every item, hidden ones included, and picks the chart
                    // series at the same position for @series names.
                    var curItemCount = 0;
                    foreach (var curItem in dataItemCol.DataItems)
                    {
                        // Items whose access level is none are not shown.
                        if (!curItem.AccessLevel.ToLower().Equals("none"))
                        {
                            var newDispRow = new DataItemDispRow();
                            var isRO = false;
                            var skipThisOne = false;
                            var tmpLastName = "";
                            var tmpLastUnits = "";
                            newDispRow.Units = "";
                            newDispRow.Name = "";
                            // An @series name is replaced by the current name from the matching
                            // chart series' variable. The units come from there too when the units
                            // text holds @ser; otherwise the item's own units are shown in
                            // brackets.
                            if (curItem.Name.Contains("@series"))
                            {
                                var curSeries = chartSeriesDict.ElementAt(curItemCount).Key;
                                var curVarRef = chartSeriesDict[curSeries].VarRef;
                                UpdateLastNameDetailsDuringPolling(curVarRef, out tmpLastName, out tmpLastUnits);
                                newDispRow.Name = tmpLastName;
                                if (curItem.Units.Contains("@ser"))
                                {
                                    newDispRow.Units = tmpLastUnits;
                                }
                                else
                                {
                                    newDispRow.Units = "(" + curItem.Units + ")";
                                }
                            }
                            else
                            {
                                newDispRow.Name = curItem.Name;
                                newDispRow.Units = "";
                                if (!string.IsNullOrEmpty(curItem.Units))
                                {
                                    newDispRow.Units = "(" + curItem.Units + ")";
                                }
                            }
                            newDispRow.GroupName = grpName;
                            newDispRow.NumRegs = curItem.NumRegs;
                            // ModbusAddr is in 4xxxx form, and the read below subtracts 40001 to
                            // get the zero-based protocol address, so 40010 reads address 9.
                            curModbusReg = (int)(curItem.ModbusAddr);
                            newDispRow.ModBusAddr = curModbusReg.ToString();
                            var numRegs = newDispRow.NumRegs;
                            newDispRow.AccessRights = curItem.AccessRights;
                            // Any access text containing ro makes the row a read-only label; other
                            // rows get an editor chosen further down.
                            if (curItem.AccessRights.ToLower().Contains("ro"))
                            {
                                isRO = true;
                                newDispRow.EditorType = "labeleditor";
                            }
                            newDispRow.BitLen = curItem.BitLen;
                            newDispRow.BitPos = curItem.BitPos;
                            //Read Modbus data
                            returnedModDat = _modBusDev.ReadModbusHoldingRegs(slaveID, curModbusReg - 40001, numRegs);
                            if ((returnedModDat != null) && (returnedModDat.Count > 0))
                            {
                                newDispRow.TimeVal = DateTime.Now;
                                retval = true;
                                string val = "";
                                var valueType = "";
                                //Figure out datatype of returned value
                                var dataType = "";
                                DataTypeCls foundType = null;
                                // A single unconditioned reference is looked up in
                                // TheModel.DataTypes, and a declared type is replaced by its base
                                // type name. An undeclared ID is used as the type name itself.
                                if ((curItem.DataTypes.Count == 1) && (curItem.DataTypes[0].Cond == null))
                                {
                                    dataType = curItem.DataTypes[0].ID;
                                    //Does it need to be translated?
                                    foundType = FindDataTypeInList(dataType);
                                    if (foundType != null)
                                    {
                                        dataType = foundType.Type;
                                    }

                                }
                                else
                                {
                                    //Need to Figure it out from conditions
                                    var foundType1 = FindDataTypeFromCond(curItem);
                                    // NotFound means no alternative type's condition matched the
                                    // device, so the row is left out of this build.
                                    if(foundType1.Equals("NotFound"))
                                    {
                                        skipThisOne = true; //Ignore this Param for this spin
                                    }
                                    else
                                    {
                                        var foundTypeName = FindDataTypeInList(foundType1);
                                        if (foundTypeName != null)
                                        {
                                            dataType = foundTypeName.Type;
                                        }
                                    }
                                }
                                if (!skipThisOne)
                                {
                                    val = GetValueFromModbus(returnedModDat, dataType, curItem.DispFormat, curItem.ScaleFactor, curItem.BitPos, numRegs, out valueType);
                                    newDispRow.Value = val;
                                    newDispRow.OrigValue = val;
                                    newDispRow.ValueType = valueType;
                                    newDispRow.ScaleFactor = curItem.ScaleFactor;
                                    //Handle Single Values
                                    if ((curItem.SingleValuesDict != null) && (curItem.SingleValuesDict.Count > 0))
                                    {
                                        // The raw value must be whole-number text for int.Parse.
                                        // The matching choice text becomes the selection and its
                                        // position the selected index; when nothing matches, the
                                        // text stays empty and the index 0.
                                        var compareVal = int.Parse(newDispRow.Value);
                                        if (!isRO)
                                        {
                                            newDispRow.EditorType = "comboeditor";
                                        }
                                        var dispValues = new Dictionary<string, int>();
                                        var dispStrings = new ObservableCollection<string>();
                                        var selectedVal = "";
                                        var selectedValidx = 0;
                                        int singCount = 0;
                                        foreach (var singleVal in curItem.SingleValuesDict)
                                        {
                                            if (compareVal == singleVal.Value)
                                            {
                                                selectedVal = singleVal.Key;
                                                selectedValidx = singCount;
                                            }
                                            dispValues.Add(singleVal.Key, (byte)singleVal.Value);
                                            dispStrings.Add(singleVal.Key);
                                            singCount++;
                                        }
                                        newDispRow.SingleValuesDict = dispValues;
                                        newDispRow.SingleValDispStrs = dispStrings;
                                        newDispRow.SelectedValue = selectedVal;
                                        newDispRow.SelectedValueIdx = selectedValidx;
                                        // Read-only rows show the choice text instead of the
                                        // number.
                                        if (newDispRow.EditorType.Equals("labeleditor"))
                                        {
                                            newDispRow.Value = newDispRow.SelectedValue;
                                        }
                                    }
                                    else if (foundType != null)
                                    {
                                        //Handle Singles in DataType that may be missing in element
                                        var compareVal = int.Parse(newDispRow.Value);
                                        // This branch is reached only for rows typed by a single
                                        // unconditioned reference that is declared in
                                        // TheModel.DataTypes, since foundType stays null on the
                                        // conditional path. The type's own single values then give
                                        // the choices.
                                        if (!isRO)
                                        {
                                            newDispRow.EditorType = "comboeditor";
                                        }
                                        var dispValues = new Dictionary<string, int>();
                                        var dispStrings = new ObservableCollection<string>();
                                        var selectedVal = "";
                                        var selectedValidx = 0;
                                        int singCount = 0;
                                        foreach (var singleVal in foundType.SingleValues)
                                        {
                                            var curSingleVal = int.Parse(singleVal.Val);
                                            if (compareVal == curSingleVal)
                                            {
                                                selectedVal = singleVal.Name;
                                                selectedValidx = singCount;
                                            }
                                            dispValues.Add(singleVal.Name, (byte)curSingleVal);
                                            dispStrings.Add(singleVal.Name);
                                            singCount++;
                                        }
                                        newDispRow.SingleValuesDict = dispValues;
                                        newDispRow.SingleValDispStrs = dispStrings;
                                        newDispRow.SelectedValue = selectedVal;
                                        newDispRow.SelectedValueIdx = selectedValidx;
                                        if (newDispRow.EditorType.Equals("labeleditor"))
                                        {
                                            newDispRow.Value = newDispRow.SelectedValue;
                                        }
                                    }
                                    else if (!isRO)
                                    {
                                        // Without choices, a writable row gets a free text editor.
                                        newDispRow.EditorType = "texteditor";
                                    }
                                    // The same row object goes into the flat list and the group,
                                    // so an edit made on the grouped page also shows in
                                    // AllParamsData.
                                    tmpItemsData.Add(newDispRow);
                                    useGrp.Add(newDispRow);
                                }
                            }
                            else
                            {
                                // A null or empty reply shows an alert on the main thread, drops
                                // every row gathered so far, and leaves this collection's item
                                // loop.
                                ExeOnMainThread(AlertReadErrorImpl);
                                tmpItemsData = new ObservableCollection<DataItemDispRow>();
                                retval = false;
                                break;
                            }
                        }
                        curItemCount++;
                    }
                    // A group that ended up with no rows is not shown.
                    if(useGrp.Count > 0)
                    {
                        allParamGroups.Add(useGrp);
                    }

                }
            }
            AllParamsData = tmpItemsData;
            // AllParamsGroups is replaced by a new collection, which raises one property change
            // for the whole list.
            AllParamsGroups = new ObservableCollection<DataItemDispRowGrp>();
            ObservableCollection<DataItemDispRowGrp> gList = new ObservableCollection<DataItemDispRowGrp>();
            foreach (var grpRow in allParamGroups)
            {
                gList.Add(grpRow);
            }
            AllParamsGroups = gList;
            _usingModbus = false;
            return retval;
        }

        /// <summary>
        /// Linear search by Id in which the first match wins. null means the ID is not a declared
        /// type, and callers then use the ID itself as the type name.
        /// </summary>
        private DataTypeCls FindDataTypeInList(string dataType)
        {
            DataTypeCls retVal = null;
            foreach (var curType in TheModel.DataTypes)
            {
                if (curType.Id.Equals(dataType))
                {
                    retVal = curType;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Finds a group by exact name among the groups built so far; null makes the caller create
        /// a new one.
        /// </summary>
        private DataItemDispRowGrp FindAllParamsGroup(string grpName, List<DataItemDispRowGrp> grps)
        {
            DataItemDispRowGrp retVal = null;
            foreach (var curGrp in grps)
            {
                if (curGrp.Name == grpName)
                {
                    retVal = curGrp;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads the referenced item (BitLen / 16 registers) and compares its first register with
        /// the condition text as an integer. For condition 2 and reply bytes 00 02 at index 3 and 4
        /// it returns true. Non-integer condition text is reported to Sentry and gives false. It
        /// does not take the bus itself, because its callers already hold it.
        /// </summary>
        private bool CompareCond(ItemCondition cond)
        {
            bool retVal = false;
            var curItem = FindDataItem(cond.IDRef);
            var returnedModDat = _modBusDev.ReadModbusHoldingRegs(SlaveIDVal, (int)curItem.ModbusAddr - 40001, (byte)(curItem.BitLen / 16));
            var condVal = returnedModDat[3] * 256 + returnedModDat[4];
            int intVal = -1;
            if (int.TryParse(cond.Value,out intVal))
            {
                if (intVal == condVal)
                {
                    retVal = true;
                }
            }
            else
            {
                var expEvent = new SentryEvent()
                {
                    Message = "Failed to parse Condition to Int",
                    Level = SentryLevel.Error,
                };
                expEvent.SetTags(new KeyValuePair<string, string>[]{
                       new KeyValuePair<string, string>("User", System.Environment.UserName),
                       new KeyValuePair<string, string>("Cond", curItem.ID + ":" + curItem.Value)
                });
                SentrySdk.CaptureEvent(expEvent);
            }
            return retVal;
        }

        /// <summary>
        /// Returns the ID of the first type reference whose condition matches the device, checked
        /// in description order, or NotFound. Each check is a separate device read.
        /// </summary>
        private string FindDataTypeFromCond(DevDataItem curItem)
        {
            string retVal = "NotFound";
            foreach (var dataTypeRef in curItem.DataTypes)
            {
                if (CompareCond(dataTypeRef.Cond))
                {
                    retVal = dataTypeRef.ID;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Turns a register reply into display text by type name. The name is tested with Contains
        /// in the order unsignedbyte, unsignedint, integer, float, string, so unsignedinteger
        /// matches unsignedint; a name matching none gives 0. Register data starts at index 3.
        /// Numbers are multiplied by a positive scale and passed to FormatValue, while strings are
        /// returned as decoded.
        /// </summary>
        private string GetValueFromModbus(List<byte> modbusData, string dataType, string dispFormat, double scaleFactor, int bitPos, byte numRegs, out string valueType)
        {
            double retVal = 0d;
            valueType = "";
            var strRetVal = "0";
            if (dataType.Contains("unsignedbyte"))
            {
                // unsignedbyte handles one register only and takes its low byte; any other count
                // leaves 0. With a bit position the result is that single bit: byte 0x0C at
                // position 3 gives 1, and at position 0 gives 0.
                if (numRegs == 1)
                {
                    retVal = modbusData[4]; //8 bits
                    if (bitPos != -1) //use bit pos & bit length
                    {
                        int mask = 1 << bitPos;
                        retVal = ((int)retVal & mask) == 0 ? 0 : 1;
                    }
                    valueType = "unsignedbyte";
                }
            }
            else if (dataType.Contains("unsignedint"))
            {
                if (numRegs == 1)
                {
                    // One register is read big-endian, so bytes 0x01 0x2C give 300. Two registers
                    // join high register first, and four registers put the first register highest.
                    retVal = modbusData[3] * 256 + modbusData[4];
                }
                else if (numRegs == 2)
                {
                    var numH = modbusData[3] * 256 + modbusData[4];
                    var numL = modbusData[5] * 256 + modbusData[6];

                    retVal = (uint)numH * 65536 + (uint)numL;
                }
                else if (numRegs == 4)
                {
                    var numH = modbusData[3] * 256 + modbusData[4];
                    var numL = modbusData[5] * 256 + modbusData[6];
                    var numH1 = modbusData[7] * 256 + modbusData[8];
                    var numL1 = modbusData[9] * 256 + modbusData[10];

                    retVal = (UInt64)numH * 65536 * 65536 * 65536 + (UInt64)numL * 65536 * 65536 + (UInt64)numH1 * 65536 + (UInt64)numL1;
                }
                
                valueType = "unsignedint";
            }
            else if (dataType.Contains("integer"))
            {
                if (numRegs == 1)
                {
                    // The bytes are swapped before BitConverter, which reads the machine's
                    // little-endian order, so the big-endian register comes out signed: 0xFF 0xFE
                    // gives -2.
                    retVal = BitConverter.ToInt16(
                                    new byte[] { modbusData[4], modbusData[3] }
                                ,0);
                }
                else if (numRegs == 2)
                {
                    // Two registers reverse all four bytes the same way, with the first register
                    // high.
                    retVal = BitConverter.ToInt32(
                                    new byte[] { modbusData[6],modbusData[5],modbusData[4],modbusData[3] }
                                    , 0);
                }
                else if (numRegs == 4)
                {
                    retVal = BitConverter.ToInt64(
                        new byte[] { modbusData[10],modbusData[9],modbusData[8],modbusData[7], modbusData[6],modbusData[5],modbusData[4],modbusData[3] }
                        , 0);
                }
                valueType = "integer";
            }
            else if (dataType.Contains("float"))
            {
                // Floats need two registers, high word first, read as IEEE single precision; any
                // other count leaves 0.
                if (numRegs == 2)
                {
                    var floatBytes = new Byte[]{modbusData[6], modbusData[5], modbusData[4], modbusData[3] }; 
                    retVal = BitConverter.ToSingle(floatBytes);
                }
                valueType = "float";
            }
            else if (dataType.Contains("string"))
            {
                // Strings take NumRegs × 2 bytes from index 3 as UTF-8, trailing zero bytes
                // included.
                strRetVal = System.Text.Encoding.UTF8.GetString(modbusData.ToArray(), 3, numRegs * 2);
                valueType = "string";
            }
            if (!valueType.Equals("string"))
            {
                // A scale of 0 or below leaves the raw value. Raw 1234 with scale 0.1 becomes
                // about 123.4.
                if (scaleFactor > 0)
                {
                    retVal = retVal * scaleFactor;
                }
                // The double is turned into text in the current culture, and FormatValue parses it
                // back in the same culture.
                strRetVal = FormatValue(dataType, retVal.ToString(), dispFormat);
            }
            return strRetVal;
        }
        /// <summary>
        /// Applies a decimal:N display format to the four numeric type names, compared exactly. Any
        /// other type, an empty value or any other format returns the text unchanged. For 123.4 and
        /// decimal:2 the result is 123.40, written with '.' in every culture; more than five places
        /// are cut to five.
        /// </summary>
        private string FormatValue(string dataType, string val, string dispFormat)
        {
            string retStr = val;
            if (dataType == "unsignedbyte" || dataType == "unsignedint" || dataType == "integer" || dataType == "float")
            {
                if(!string.IsNullOrEmpty(val))
                {
                    // Only the part after the first ':' sets the number of places, and a format
                    // with a different number of parts is left unapplied.
                    var splitFormat = dispFormat.Split(':');
                    if ((splitFormat.Length == 2) && splitFormat[0].ToLower().Contains("decimal"))
                    {
                        var afterFormat = -1;
                        if(splitFormat[0].Length > 7)
                        {
                            var numBeforeDec = int.Parse(splitFormat[0].Substring(7, splitFormat[0].Length - 7));
                        }
                        afterFormat = int.Parse(splitFormat[1]);
                        var asFloat = float.Parse(val);
                        var fmtI = afterFormat > 5 ? 5 : afterFormat;
                        var fmt = DispFormatStrs[fmtI];
                        retStr = asFloat.ToString(fmt,CultureInfo.InvariantCulture);
                    }
                }
            }
            return retStr;
        }

        /// <summary>
        /// Returns the first item with the given ID across all collections in order, or null. The
        /// comparison is ordinal, so the case must match.
        /// </summary>
        private DevDataItem FindDataItem(string iDRef)
        {
            DevDataItem retVal = null;
            foreach (var dataItemCol in DevDataItemsCol)
            {
                foreach (var curDataItem in dataItemCol.DataItems)
                {
                    if (curDataItem.ID.Equals(iDRef))
                    {
                        return curDataItem;
                    }
                }
            }
            return retVal;
        }

        private bool CheckConditionVal(string iDRef, byte? value1)
        {
            var retval = false;
            return retval;
        }

        /// <summary>
        /// Copies one description data type into the model's form. A null bit length becomes 1,
        /// each single value becomes a shown choice with its number kept as text, a value range is
        /// stored with its ID as name, and record items keep their bit offset and referenced type.
        /// </summary>
        private void ProcessMODDDataTypes(ModdElm.DatatypecollectionElm.DatatypeElm curType, DataTypeCls newDataType)
        {
            newDataType.Id = curType.Id;
            newDataType.Name = curType.Name;
            newDataType.Description = curType.Description;
            newDataType.Type = curType.Type;
            newDataType.BitLen = (curType.Bitlength == null) ? 1 : (int)curType.Bitlength;
            newDataType.Encoding = "";
            if ((curType.Singlevalues != null) && (curType.Singlevalues.Count > 0))
            {
                foreach (var singleVal in curType.Singlevalues)
                {
                    var curSingleValue = new SingleValue();
                    curSingleValue.Val = singleVal.Val.ToString();
                    curSingleValue.Name = singleVal.Text;
                    curSingleValue.Display = true;
                    newDataType.SingleValues.Add(curSingleValue);
                }
            }
            //Value Range is mutually exclusive w/ SingleValues.
            if (curType.Valuerange != null)
            {
                var newRange = new ValueRange();
                newRange.Lower = curType.Valuerange.Min.ToString();
                newRange.Upper = curType.Valuerange.Max.ToString();
                newRange.Name = curType.Valuerange.Id;
                newDataType.ValueRanges.Add(newRange);
            }
            if (curType.RecordItems != null && curType.RecordItems.Count > 0)
            {
                foreach (var recordItem in curType.RecordItems)
                {
                    var newRecordItem = new RecordItem();
                    newRecordItem.BitOffset = recordItem.BitOffset;
                    newRecordItem.DataTypeRef = recordItem.DatatypeRef.DatatypeId;
                    newDataType.RecordItems.Add(newRecordItem);
                }
            }
        }

        /// <summary>
        /// Builds ConfigData from the description's device header, reading each readable item while
        /// holding the bus. The factoryreset item is left out, and values are read with scale 1 and
        /// no bit position. A read failure alerts, empties the list and stops, so ConfigData
        /// becomes that empty list and false is returned.
        /// </summary>
        private bool ProcessDevHdrItems(int slaveID)
        {
            var retval = true;
            var curModbusReg = 0;
            var returnedModDat = new List<byte>();
            var tmpItemsData = new List<DeviceHeaderItem>();
            // Same wait for a running poll cycle as in GetDeviceID.
            while (IsPolling)
            {
                Thread.Sleep(10);
            }
            _usingModbus = true;
            foreach (var devHeaderItem in moddElm.Settings.Deviceheader.Devicehdritems)
            {
                if (!devHeaderItem.Id.Equals("factoryreset"))
                {
                    var isRO = false;
                    var isWO = false;
                    var curItem = new DeviceHeaderItem();
                    curItem.Name = devHeaderItem.Name;
                    curItem.NumRegs = devHeaderItem.Numregs;
                    var val = devHeaderItem.ModbusAddr;
                    curModbusReg = val;
                    curItem.ModBusAddr = val.ToString();
                    var numRegs = devHeaderItem.Numregs;
                    curItem.AccessRights = devHeaderItem.AccessRights;
                    curItem.DispFormat = devHeaderItem.Format == null ? "" : devHeaderItem.Format;
                    // ro anywhere in the access text makes a label. Otherwise wo marks a
                    // write-only item, which is not read from the device.
                    if (devHeaderItem.AccessRights.ToLower().Contains("ro"))
                    {
                        isRO = true;
                        curItem.EditorType = "labeleditor";
                    }
                    else if (devHeaderItem.AccessRights.ToLower().Contains("wo"))
                    {
                        isWO = true;
                    }
                    if (!isWO)
                    {
                        // ModbusAddr is in 4xxxx form, so 40001 is subtracted to get the protocol
                        // address.
                        returnedModDat = _modBusDev.ReadModbusHoldingRegs(slaveID, curModbusReg - 40001, numRegs);
                        if ((returnedModDat != null) && (returnedModDat.Count > 0))
                        {
                            curItem.TimeVal = DateTime.Now;
                            retval = true;
                            var valueType = "";
                            curItem.Value = GetValueFromModbus(returnedModDat, devHeaderItem.Datatype, curItem.DispFormat, 1, -1, numRegs, out valueType);
                            curItem.ValueType = valueType;

                            if ((devHeaderItem.Singlevalues != null) && (devHeaderItem.Singlevalues.Count > 0))
                            {
                                // The read value must parse as an unsigned integer. The matching
                                // choice text becomes SelectedValue, or the text stays empty when
                                // nothing matches.
                                var compareVal = UInt32.Parse(curItem.Value);
                                if (!isRO)
                                {
                                    curItem.EditorType = "comboeditor";
                                }
                                var dispValues = new Dictionary<string, int>();
                                var dispStrings = new List<string>();
                                var selectedVal = "";
                                foreach (var singleVal in devHeaderItem.Singlevalues)
                                {
                                    if(compareVal == (byte)singleVal.Val)
                                    {
                                        selectedVal = singleVal.Text;
                                    }
                                    dispValues.Add(singleVal.Text, (byte)singleVal.Val);
                                    dispStrings.Add(singleVal.Text);
                                }
                                curItem.SingleValuesDict = dispValues;
                                curItem.SingleValDispStrs = dispStrings;
                                curItem.SelectedValue = selectedVal;
                                if (curItem.EditorType.Equals("labeleditor")) 
                                {
                                    curItem.Value = curItem.SelectedValue;
                                }
                            }
                            else if (!isRO)
                            {
                                curItem.EditorType = "texteditor";
                            }

                            tmpItemsData.Add(curItem);
                        }
                        else
                        {
                            ExeOnMainThread(AlertReadErrorImpl);
                            tmpItemsData = new List<DeviceHeaderItem>();
                            retval = false;
                            break;
                        }
                    }
                    else
                    {
                        // Write-only items have no device value. The first choice is preselected
                        // or a text editor is given, and the type is set to unsignedint for
                        // GetDataBytesForWrite.
                        curItem.TimeVal = DateTime.Now;
                        curItem.ValueType = "unsignedint";
                        if ((devHeaderItem.Singlevalues != null) && (devHeaderItem.Singlevalues.Count > 0))
                        {
                            curItem.EditorType = "comboeditor";
                            var dispValues = new Dictionary<string, int>();
                            var dispStrings = new List<string>();
                            foreach (var singleVal in devHeaderItem.Singlevalues)
                            {
                                dispValues.Add(singleVal.Text, (byte)singleVal.Val);
                                dispStrings.Add(singleVal.Text);
                            }
                            curItem.SingleValuesDict = dispValues;
                            curItem.SingleValDispStrs = dispStrings;
                            curItem.SelectedValue = dispStrings[0];
                            curItem.Value = curItem.SelectedValue;
                        }
                        else
                        {
                            curItem.EditorType = "texteditor";
                        }
                        tmpItemsData.Add(curItem);
                    }
                }
            }
            // ConfigData is replaced in one step after the loop, and the bus is then released.
            ConfigData = tmpItemsData;
            _usingModbus = false;
            return retval;
        }
        /// <summary>
        /// Called through ExeOnMainThread from background reads; the alert task is not awaited.
        /// </summary>
        private void AlertReadErrorImpl()
        {
            var str = $"Failed to read from device! Check Comms and SID";
            Application.Current.MainPage.DisplayAlert("Failed to read", str, "Dismiss");
        }
        private void AlertWriteErrorImpl()
        {
            var str = $"Failed to write to device! Check Comms and SID";
            Application.Current.MainPage.DisplayAlert("Failed to write", str, "Dismiss");
        }
        /// <summary>
        /// Runs on a timer thread every 500 ms once started, and skips the refresh while a poll
        /// cycle is running.
        /// </summary>
        private void TrafficDataTimerCallBack(object timerState)
        {
            if (!IsPolling)
                UpdateTrafficData();
        }
        /// <summary>
        /// Copies CommsBuffer into an array on the main thread and binds a fresh collection, so the
        /// view holds a snapshot rather than the live buffer.
        /// </summary>
        private void UpdateTrafficData()
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                var strArray = new string[_commsIfc.CommsBuffer.Count];
                _commsIfc.CommsBuffer.CopyTo(strArray, 0);
                TrafficData = new ObservableCollection<string>(strArray);
            });
        }
        /// <summary>
        /// Poll timer callback. A tick that arrives while a cycle is still running is dropped.
        /// Otherwise IsPolling is set here, before the cycle starts, so foreground bus users start
        /// waiting at once.
        /// </summary>
        private void TimerTask(object timerState)
        {
            if (!IsPolling)
            {
                IsPolling = true;
                ExeOnMainThread(TimerImpl);
            }
        }
        /// <summary>
        /// Dispatched to the main thread and then moved to a pool thread, so a timer-started
        /// PollModBus runs off the UI thread; PollOnceCMDImpl is the path that calls it directly.
        /// </summary>
        private void TimerImpl()
        {
            Task.Run(() =>
            {
                PollModBus();
            });
        }
        #endregion Local Methods (Private)

        #region Command Implementations
        /// <summary>
        /// Shows the full version string, including the last part that the window title drops.
        /// </summary>
        private async void AboutCMDImpl()
        {
            try
            {
                var versionStr = $"Current version: {_curVersion}";
                await Application.Current.MainPage.DisplayAlert("Northwind BellaNia Tool", versionStr, "Dismiss");

            }
            catch (Exception)
            { 
                await Application.Current.MainPage.DisplayAlert("Error", "Failed to Launch About box", "Dismiss");
            }
        }
        /// <summary>
        /// Opens EULA.pdf from the assembly folder in the system viewer; any failure shows an alert
        /// instead.
        /// </summary>
        private async void LicenseCMDImpl()
        {
            try
            {
                string filePath = Path.Combine(Path.GetDirectoryName(_asmPath), "EULA.pdf");
                await Launcher.Default.OpenAsync(new OpenFileRequest
                {
                    Title = "License File",
                    File = new ReadOnlyFile(filePath, "application/pdf")
                });
            }
            catch(Exception)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Failed to Launch License file", "Dismiss");
            }

        }

        /// <summary>
        /// UseShellExecute lets Process.Start open a document with its associated program rather
        /// than treat it as an executable; a failure shows an alert.
        /// </summary>
        private async void HelpFileCMDImpl()
        {
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(_asmPath), "helpfile.pdf");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

            }
            catch (Exception)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Failed to Launch Help file", "Dismiss");
            }

        }

        /// <summary>
        /// Does nothing when not connected; otherwise it clears the session and returns to the
        /// connect dialog.
        /// </summary>
        private async void DisconnectCMDImpl()
        {
            if(Connected) {
                CleanupForDisconnect();
                await Shell.Current.GoToAsync("ConnectDlg");
            }

        }
 
        /// <summary>
        /// Opens the traffic view in its own window bound to this view model and starts the traffic
        /// timer at once with a 500 ms period. trafficTimer must already exist from a connect
        /// attempt.
        /// </summary>
        private async void WatchCommsCmdImpl()
        {
            _cancelTokenSource = new CancellationTokenSource();
            tWatcher = new TrafficWatcher();
            tWatcher.BindingContext = this;
            Application.Current.OpenWindow(new Window(tWatcher));
            trafficTimer.Change(0, 500);
        }

        /// <summary>
        /// Closes the connection, stops both timers and resets the flags and lists that a
        /// connection built. UsingGraph, UsingTable and UsingReadWrite must be false for the next
        /// ReadDataFromDevice to set up the demo pages, and refListByID must be empty so its Add
        /// calls do not throw.
        /// </summary>
        private void CleanupForDisconnect()
        {
            Connected = false;
            _commsIfc.DisposeConnection();
            ConfigData = new List<DeviceHeaderItem>();
            AllParamsData = new ObservableCollection<DataItemDispRow>();
            HiddenAllParamsGroups = new List<DataItemDispRowGrp>();
            AllParamsGroups = new ObservableCollection<DataItemDispRowGrp>();
            ShowStartPollingButton = true;
            ShowStopPollingButton = false;
            // IsPolling is cleared directly, which also lets any foreground wait loop go on.
            IsPolling = false;
            dataTimer.Change(Timeout.Infinite, Timeout.Infinite);
            trafficTimer.Change(Timeout.Infinite, Timeout.Infinite);
            DemoDispData1.Clear();
            DemoDispData2.Clear();
            DemoDispData3.Clear();
            LastPoint1 = null;
            LastPoint2 = null;
            LastPoint3 = null;
            UsingGraph = false;
            UsingTable = false;
            UsingReadWrite = false;
            RWPageModbusList.Clear();
            TableData.Clear();
            AllParamsData.Clear();
            AllParamsGroups.Clear();
            IndData.Clear();
            DevDataItemsCol.Clear();
            DemoBitLens.Clear();
            DemoModbusAddrs.Clear();
            DemoScaleFactors.Clear();
            DemoPointLabels.Clear();
            ChartTitleIsRef = false;
            YTitleIsRef = false;
            TheModel.refListByID.Clear();
        }

        private void OpenSetupCommandImpl()
        {
            Shell.Current.GoToAsync("ConfigPage");

        }

        private void OpenDataViewsCommandImpl()
        {
            Shell.Current.GoToAsync("DataViews");

        }

        /// <summary>
        /// Picks one demo page by what the description set up: graph and table together first, then
        /// graph only, then table only, then read-write. With none of them set, nothing happens.
        /// </summary>
        private void OpenDemoCommandImpl()
        {
            if (UsingGraph && UsingTable)
            {
                Shell.Current.GoToAsync("TableGraphDemoPage");
            }
            else if (UsingGraph)
            {
                Shell.Current.GoToAsync("DemoPage");
            }
            else if (UsingTable)
            {
                Shell.Current.GoToAsync("TableDemoPage");
            }
            else if (UsingReadWrite)
            {
                Shell.Current.GoToAsync("ReadWriteDemoPg");
            }
        }

        private void OpenParamsCommandImpl()
        {
            Shell.Current.GoToAsync("AllParams");
        }

        private void BootLoadCommandImpl()
        {
            Shell.Current.GoToAsync("BootloadPg");
        }
        /// <summary>
        /// Resets the polling buttons and the flag through the main thread, stops the poll timer
        /// and navigates back one level.
        /// </summary>
        private void BackFromConfigPageCMDImpl()
        {
            ExeOnMainThread(() =>
            {
                ShowStartPollingButton = true;
            });
            ExeOnMainThread(() =>
            {
                ShowStopPollingButton = false;
            });
            ExeOnMainThread(() =>
            {
                IsPolling = false;
            });
             dataTimer.Change(Timeout.Infinite, Timeout.Infinite);
             Shell.Current.GoToAsync("..");

        }
        /// <summary>
        /// Receives the chart control from the page, adds the first series and selects it. Setting
        /// SelectedSeries runs UpdateForChangedSeries, which clears and re-adds that series, so the
        /// chart ends with the first series and its Y range.
        /// </summary>
        private void LoadedChartWindowImpl(object chart)
        {
            curChart = (RadCartesianChart)chart;
            if(chartSeriesDict.Count > 0)
            {
                if(SeriesNames.Count > 0)
                {
                    curChart.Series.Add(chartSeriesDict[SeriesNames[0]].theSeries);
                    SelectedSeries = SeriesNames[0];
                    if (chartSeriesDict[SeriesNames[0]].RangeSetForYAxis)
                    {
                        ((NumericalAxis)curChart.VerticalAxis).Maximum = chartSeriesDict[SeriesNames[0]].rangeMax;
                        ((NumericalAxis)curChart.VerticalAxis).Minimum = chartSeriesDict[SeriesNames[0]].rangeMin;
                    }
                   
                }
            }

        }

        private void LoadedAllParamsPageCMDImpl(object lView)
        {
        }
        /// <summary>
        /// Collapses each expanded group by tapping it in code. The groups are copied with ToList
        /// first, because each tap builds a replacement AllParamsGroups collection.
        /// </summary>
        private void CollapseAllParamsGroupsCMDImpl()
        {
            foreach (var grp in AllParamsGroups.Where(g => g.GroupIcon.Contains("downarrow")).ToList())
            {
                TapOnAllParamsGroupImpl(grp);
            }
        }

        /// <summary>
        /// Same setup as LoadedChartWindowImpl, for the page that shows the table and chart
        /// together.
        /// </summary>
        private void LoadedTableGraphWindowImpl(object chart)
        {
            curChart = (RadCartesianChart)chart;
            if (chartSeriesDict.Count > 0)
            {
                if (SeriesNames.Count > 0)
                {
                    curChart.Series.Add(chartSeriesDict[SeriesNames[0]].theSeries);
                    SelectedSeries = SeriesNames[0];
                    if (chartSeriesDict[SeriesNames[0]].RangeSetForYAxis)
                    {
                        ((NumericalAxis)curChart.VerticalAxis).Maximum = chartSeriesDict[SeriesNames[0]].rangeMax;
                        ((NumericalAxis)curChart.VerticalAxis).Minimum = chartSeriesDict[SeriesNames[0]].rangeMin;
                    }
                }
            }
        }
        private void SeriesSelectedCMDImpl()
        {
        }
        /// <summary>
        /// Needs curChart from a chart page's loaded command. It clears the shared ChartData so the
        /// new series starts empty, puts the selected series on the chart, and applies its Y range
        /// or, when it has none, a fresh automatic axis.
        /// </summary>
        private void UpdateForChangedSeries()
        {
            if(SelectedSeries != null)
            {
                curChart.Series.Clear();
                ChartData.Clear();
                LastPoint1 = null;
                var newSeries = chartSeriesDict[SelectedSeries].theSeries;
                curChart.Series.Add(newSeries);
                if (chartSeriesDict[SelectedSeries].RangeSetForYAxis)
                {
                    ((NumericalAxis)curChart.VerticalAxis).Maximum = chartSeriesDict[SelectedSeries].rangeMax;
                    ((NumericalAxis)curChart.VerticalAxis).Minimum = chartSeriesDict[SelectedSeries].rangeMin;
                }
                else
                {
                    //Reset
                    curChart.VerticalAxis = new NumericalAxis();
                }
                // With a referenced Y title, the titles are read again from the selected series'
                // variable.
                if (YTitleIsRef)
                {
                    //Look through refListByID
                    var varName = chartSeriesDict[SelectedSeries].VarRef;
                    UpdateChartTitles(varName);
                }
            }
        }
        /// <summary>
        /// Restores the last port that connected successfully, or COM3 if none is stored, then
        /// opens the connect dialog. StartConnectCMDImpl stores the port after a successful
        /// connect.
        /// </summary>
        private void ConnectCMDImpl()
        {
            CommPort = Preferences.Default.Get<string>("LastCommPort", "COM3");
            Shell.Current.GoToAsync("ConnectDlg");
        }
        /// <summary>
        /// Runs one poll cycle on the calling thread. _pollingOnce keeps PollModBus from
        /// lengthening the timer period for this cycle, and IsPolling is not set beforehand on this
        /// path.
        /// </summary>
        private void PollOnceCMDImpl()
        {
            _pollingOnce = true;
            PollModBus();
            _pollingOnce = false;
        }
        /// <summary>
        /// Clears old chart points and starts the timer: the first tick comes after 150 ms, then
        /// one every _pollingTime ms.
        /// </summary>
        private void StartPollingCMDImpl()
        {
            ShowStartPollingButton = false;
            ShowStopPollingButton = true;
            ClearOutPollingData();
            dataTimer.Change(150, _pollingTime);
        }
        /// <summary>
        /// DemoDispData2 and 3 are created together with DemoDispData1 in the constructor, so one
        /// null check covers all three.
        /// </summary>
        private void ClearOutPollingData()
        {
            LastPoint1 = null;
            LastPoint2 = null;
            LastPoint3 = null;
            if(DemoDispData1 != null)
            {
                DemoDispData1.Clear();
                DemoDispData2.Clear();
                DemoDispData3.Clear();
            }
        }
        /// <summary>
        /// Stops future ticks; a cycle already running finishes on its own and clears IsPolling.
        /// </summary>
        private void StopPollingCMDImpl()
        {
            ShowStartPollingButton = true;
            ShowStopPollingButton = false;
            dataTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        /// <summary>
        /// Builds or updates the GregBus helper with the current port, baud text, parity, slave ID
        /// and single-wire choice, then runs TryToConnect. true saves the port and opens the
        /// top-level page, and suppress stays quiet because the legacy page is already open. false
        /// and fail show one alert, and the connect button comes back afterwards.
        /// </summary>
        private async void StartConnectCMDImpl()
        {
            ConnectingToDev = true;
            ShowConnectButton = false;
            if (gregBus == null)
            {
                gregBus = new GregBus(_commsIfc, _commPort, _baudRate, Utils.StrToParity(ParitySelection), SlaveIDVal, SingleWireChecked);
            }
            else
            {
                gregBus.UpdateComms(_commsIfc, _commPort, _baudRate, Utils.StrToParity(ParitySelection), SlaveIDVal, SingleWireChecked);
            }

            var retVal = await TryToConnect(UserSID);
            if (retVal.Equals("true"))
            {
                Preferences.Default.Set("LastCommPort", CommPort);
                await Shell.Current.GoToAsync("../TopLevelPage");
            }
            else if (!retVal.Equals("suppress"))
            {
                await Application.Current.MainPage.DisplayAlert("Failed To Connect", "Could not read from Device", "Dismiss");
            }
            ConnectingToDev = false;
            ShowConnectButton = true;
        }

        /// <summary>
        /// Captures the dispatcher of the page's thread for ExeOnMainThread, then checks the update
        /// feed on a pool thread. IsUpdateReady becomes true only when a newer https download was
        /// found.
        /// </summary>
        private async void LoadedMainPageCmdImpl()
        {
            _uiDispatcher = Dispatcher.GetForCurrentThread();
            IsUpdateReady = await Task.Run(() =>
            {
                return CheckForUpdates();
            }
            );
        }

        private async void LoadedBootLoadPageCMDImpl()
        {
        }

        /// <summary>
        /// Reloads the serial port names and selects the first. With none, CommPort becomes empty
        /// and the list holds one empty entry.
        /// </summary>
        private void RefreshPortsCMDImpl()
        {
            var curPorts = SerialPort.GetPortNames();
            SerialPortList.Clear();
            if (curPorts.Count() != 0)
            {
                foreach (string curPort in curPorts)
                {
                    SerialPortList.Add(curPort);
                }
                CommPort = SerialPortList.First();
            }
            else
            {
                CommPort = string.Empty;
                SerialPortList.Add(string.Empty);
            }
        }

        /// <summary>
        /// Looks for the device's slave ID. It first asks GregBus.ReadSlaveID and takes byte 3 of
        /// the answer; otherwise it asks each address from 1 to 246 for two holding registers and
        /// takes the first that answers. UserSID is left empty when nothing answers.
        /// </summary>
        private async void FindSIDCMDImpl()
        {
            FindingSID = true;
            var foundID = "";
            if (gregBus == null)
            {
                gregBus = new GregBus(_commsIfc, _commPort, _baudRate, Utils.StrToParity(ParitySelection), SlaveIDVal, SingleWireChecked);
            }
            else
            {
                gregBus.UpdateComms(_commsIfc, _commPort, _baudRate, Utils.StrToParity(ParitySelection), SlaveIDVal, SingleWireChecked);
            }
            await Task.Run(() =>
            {
                var cancelTokenSource = new CancellationTokenSource();
                var cancelToken = cancelTokenSource.Token;
                //Try Using GregBus
                var slaveInfo = gregBus.ReadSlaveID();
                if (slaveInfo != null)
                {
                    foundID = slaveInfo[3].ToString();
                }
                else{
                    //Try Old Way
                    var usedMessages = new List<IMessage>();
                    // The scan configures the shared comms object itself with the current port,
                    // baud rate, parity and single-wire choice, since this path does not go
                    // through SetupModBus.
                    _commsIfc.ConfigureCommsWEcho(CommsLibNetX.Comms.TimeoutPolicy.NoTimeout, 0, CommPort, CommsLibNetX.Comms.ConnectionType.Serial, 0, int.Parse(BaudRate), new List<int>() { 150 }, Utils.StrToParity(ParitySelection), cancelToken, "", 0, SingleWireChecked);
                    //Add all messages to list
                    ModbusProto modbusMsg = new ModbusProto(_commsIfc);
                    modbusMsg.Start();
                    modbusMsg.MessageFormat = CommsLibNetX.Comms.PacketFormat.RTU;
                    // Function 0x03 with payload 0, 0, 0, 2: start address 0 and a count of 2
                    // registers, each as two bytes high first.
                    modbusMsg.TXCommand = 0x03;
                    modbusMsg.Payload.Add(0);
                    modbusMsg.Payload.Add(0);
                    modbusMsg.Payload.Add(0);
                    modbusMsg.Payload.Add(2);
                    usedMessages.Clear();
                    usedMessages.Add(modbusMsg);
                    // The byte counter stops at 246, so addresses 1 to 246 are tried in order and
                    // the loop ends at the first answer.
                    for (byte i = 1; i < 247; i++)
                    {
                        modbusMsg.SlaveID = i;
                        if (modbusMsg.Send_NoOpenDispose(usedMessages, 25, SingleWireChecked))
                        {
                            foundID = i.ToString();
                            break;
                        }
                    }
                    modbusMsg.Stop();
                }
            });
            UserSID = foundID;
            FindingSID = false;
        }
        /// <summary>
        /// Sends function 0x10 (write multiple registers) with one register to the current SID; the
        /// new SID goes in that register's low byte. UserSID must parse as a byte (0 to 255), or
        /// nothing is sent.
        /// SlaveIDVal changes only when the send succeeds.
        /// </summary>
        private async void SetSIDCMDImpl()
        {
            // An ID that is not a byte (e.g. an empty field after a failed search) sends nothing.
            if (!byte.TryParse(UserSID, out byte newSID))
            {
                return;
            }
            if (gregBus == null)
            {
                gregBus = new GregBus(_commsIfc, _commPort, _baudRate, Utils.StrToParity(ParitySelection), SlaveIDVal, SingleWireChecked);
            }
            else
            {
                gregBus.UpdateComms(_commsIfc, _commPort, _baudRate, Utils.StrToParity(ParitySelection), SlaveIDVal, SingleWireChecked);
            }
            await Task.Run(() =>
            {
                var cancelTokenSource = new CancellationTokenSource();
                var cancelToken = cancelTokenSource.Token;
                //Setup Modbus
                var usedMessages = new List<IMessage>();
                _commsIfc.ConfigureCommsWEcho(CommsLibNetX.Comms.TimeoutPolicy.NoTimeout, 0, CommPort, CommsLibNetX.Comms.ConnectionType.Serial, 0, int.Parse(BaudRate), new List<int>() { 150 }, Utils.StrToParity(ParitySelection), cancelToken, "", 0, SingleWireChecked);
                //Add all messages to list
                ModbusProto modbusMsg = new ModbusProto(_commsIfc);
                modbusMsg.Start();
                modbusMsg.MessageFormat = CommsLibNetX.Comms.PacketFormat.RTU;
                // The payload below follows function 0x10: two start-address bytes, a register
                // count of 0 1, a byte count of 2, then the register value as 0 and the new ID.
                modbusMsg.TXCommand = 0x10;
                modbusMsg.SlaveID = (byte)(SlaveIDVal);
                modbusMsg.Payload.Add(2);
                modbusMsg.Payload.Add(90);
                modbusMsg.Payload.Add(0);
                modbusMsg.Payload.Add(1);
                modbusMsg.Payload.Add(2);
                modbusMsg.Payload.Add(0);

                modbusMsg.Payload.Add(newSID);
                usedMessages.Clear();
                usedMessages.Add(modbusMsg);
                if (modbusMsg.Send_NoOpenDispose(usedMessages, 25, SingleWireChecked))
                {
                    SlaveIDVal = newSID;
                }

                modbusMsg.Stop();
            });

        }
 

        /// <summary>
        /// Reread command for the config pages. It uses the moddElm already loaded and ignores the
        /// result.
        /// </summary>
        private async void ReadDataFromDeviceImpl()
        {
            await ReadDataFromDevice(SlaveIDVal);
        }

        /// <summary>
        /// Reads ReadStepperVal consecutive holding registers from the typed start value and lists
        /// them with register numbers counting up from it. The start is passed to Utils.ReadModbus
        /// as typed, while the read-write page passes ModbusAddr - 40001 to the same helper.
        /// </summary>
        private async void ReadModbusRegsCMDImpl()
        {
            ShowWriteButton = false;
            ShowReadButton = false;
            ShowDisConnButton = false;
            ShowSpinnerOnConfigPage = true;
            List<byte> modData = null;
            await Task.Run(() =>
            {
                // A null start value becomes 0, so the read and the labels start at 0.
                if (StartModbusReadRegsVal == null)
                {
                    StartModbusReadRegsVal = "0";
                }
                modData = Utils.ReadModbus(_commsIfc, CommPort, BaudRate, Utils.StrToParity(ParitySelection), uint.Parse(StartModbusReadRegsVal), (byte)ReadStepperVal, SlaveIDVal, SingleWireChecked);
            });
            var tmpList = new List<ModbusRegItem>();
            var curReg = int.Parse(StartModbusReadRegsVal);
            for (int i = 0; i < ReadStepperVal; i++)
            {
                var NewItem = new ModbusRegItem();
                NewItem.RegID = curReg.ToString();
                // Register i sits at reply bytes 3 + 2i and 4 + 2i, high first; for i = 1 that is
                // bytes 5 and 6.
                NewItem.Val = (modData[3 + 2 * i] * 256 + modData[3 + 2 * i + 1]).ToString();
                tmpList.Add(NewItem);
                curReg++;
            }
            ModbusRegsRead = tmpList;
            ShowSpinnerOnConfigPage = false;
            ShowWriteButton = true;
            ShowReadButton = true;
            ShowDisConnButton = true;

        }
        /// <summary>
        /// Reads the range given by the write start and count, so the write list is prefilled with
        /// the device's current values before editing.
        /// </summary>
        private async void ReadWriteModbusRegsCMDImpl()
        {
            ShowWriteButton = false;
            ShowReadButton = false;
            ShowDisConnButton = false;
            ShowSpinnerOnConfigPage = true;
            List<byte> modData = null;
            await Task.Run(() =>
            {
                if (StartModbusWriteRegsVal == null)
                {
                    StartModbusWriteRegsVal = "0";
                }
                modData = Utils.ReadModbus(_commsIfc, CommPort, BaudRate, Utils.StrToParity(ParitySelection), uint.Parse(StartModbusWriteRegsVal), (byte)WriteStepperVal, SlaveIDVal, SingleWireChecked);
            });
            var tmpList = new List<ModbusRegItem>();
            var curReg = int.Parse(StartModbusWriteRegsVal);
            for (int i = 0; i < WriteStepperVal; i++)
            {
                var NewItem = new ModbusRegItem();
                NewItem.RegID = curReg.ToString();
                NewItem.Val = (modData[3 + 2 * i] * 256 + modData[3 + 2 * i + 1]).ToString();
                tmpList.Add(NewItem);
                curReg++;
            }
            ModbusRegsWrite = tmpList;
            ShowSpinnerOnConfigPage = false;
            ShowWriteButton = true;
            ShowReadButton = true;
            ShowDisConnButton = true;

        }
        /// <summary>
        /// Writes every listed register back in one request, starting at StartModbusWriteRegsVal
        /// with WriteStepperVal registers. Each value must parse as a signed 16-bit number and is
        /// sent high byte first, so -1 becomes FF FF and 300 becomes 01 2C. An empty list sends
        /// nothing.
        /// </summary>
        private async void WriteModbusRegsCMDImpl()
        {
            ShowWriteButton = false;
            ShowReadButton = false;
            ShowDisConnButton = false;
            ShowSpinnerOnConfigPage = true;
            if (ModbusRegsWrite.Count > 0)
            {
                var dataToWrite = new List<byte>();
                foreach (var curItem in ModbusRegsWrite)
                {
                    var val = Int16.Parse(curItem.Val);
                    var highByte = (byte)((val & 0xFF00) >> 8);
                    var lowByte = (byte)(val & 0x00FF);
                    dataToWrite.Add(highByte);
                    dataToWrite.Add(lowByte);
                }

                await Task.Run(() =>
                {
                    Utils.WriteModbus(_commsIfc, CommPort, BaudRate, Utils.StrToParity(ParitySelection), uint.Parse(StartModbusWriteRegsVal), (byte)WriteStepperVal, SlaveIDVal, dataToWrite, SingleWireChecked);
                });
            }
            ShowSpinnerOnConfigPage = false;
            ShowWriteButton = true;
            ShowReadButton = true;
            ShowDisConnButton = true;
        }

        /// <summary>
        /// Reads each read-write item on a pool thread, one request per item at ModbusAddr - 40001
        /// for NumRegs registers, then builds page rows named after the items.
        /// </summary>
        private async void ReadModbus_RWPageCMDImpl()
        {
            if (!DoingReadWriteModbus)
            {
                DoingReadWriteModbus = true;
                ShowWriteButton = false;
                ShowReadButton = false;
                ShowDisConnButton = false;
                ShowSpinnerOnConfigPage = true;
                var modData = new List<List<byte>>();
                // modData gets one entry per item, null replies included, so index i below still
                // matches item i.
                await Task.Run(() =>
                {
                    foreach (var curItem in RWPageModbusList)
                    {
                        modData.Add(Utils.ReadModbus(_commsIfc, CommPort, BaudRate, Utils.StrToParity(ParitySelection), curItem.ModbusAddr - 40001, curItem.NumRegs, SlaveIDVal, SingleWireChecked));
                    }
                });
                var tmpList = new List<ModbusRegItem>();
                for (int i = 0; i < RWPageModbusList.Count; i++)
                {
                    // An item the device did not answer is left off the page.
                    if (modData[i] == null)
                    {
                        continue;
                    }
                    var NewItem = new ModbusRegItem();
                    NewItem.RegID = RWPageModbusList[i].Name;
                    // One register gives a 16-bit value. Any other count joins the first four data
                    // bytes high first, so 00 01 00 02 gives 65538.
                    if (RWPageModbusList[i].NumRegs == 1)
                    {
                        NewItem.Val = (modData[i][3] * 256 + modData[i][4]).ToString();
                    }
                    else
                    {
                        NewItem.Val = (modData[i][3] * 256 * 256 * 256 + modData[i][4] * 256 * 256 + modData[i][5] * 256 + modData[i][6]).ToString();
                    }
                    NewItem.ModbusAddr = RWPageModbusList[i].ModbusAddr;
                    NewItem.NumRegs = RWPageModbusList[i].NumRegs;
                    tmpList.Add(NewItem);
                }
                RWPageModbusRegs = tmpList;
                ShowSpinnerOnConfigPage = false;
                ShowWriteButton = true;
                ShowReadButton = true;
                ShowDisConnButton = true;
                DoingReadWriteModbus = false;
            }

        }
        private async void RWModbusPageLoadedImpl()
        {
            ReadModbus_RWPageCMDImpl();
        }
        /// <summary>
        /// Writes every row on the page, one request per row, whether or not it was edited.
        /// One-register values must fit a signed 16-bit number; two-register values are 32-bit
        /// signed and sent high byte first, so 65538 becomes 00 01 00 02.
        /// </summary>
        private async void WriteModbus_RWPageCMDImpl()
        {
            if (!DoingReadWriteModbus)
            {
                DoingReadWriteModbus = true;
                ShowWriteButton = false;
                ShowReadButton = false;
                ShowDisConnButton = false;
                ShowSpinnerOnConfigPage = true;
                if (RWPageModbusRegs.Count > 0)
                {
                    var dataToWrite = new List<byte>();
                    foreach (var curItem in RWPageModbusRegs)
                    {
                        if (curItem.NumRegs == 1)
                        {
                            var val = Int16.Parse(curItem.Val);
                            var highByte = (byte)((val & 0xFF00) >> 8);
                            var lowByte = (byte)(val & 0x00FF);
                            dataToWrite.Add(highByte);
                            dataToWrite.Add(lowByte);
                        }
                        else if(curItem.NumRegs == 2)
                        {
                            var b = BitConverter.GetBytes(int.Parse(curItem.Val));
                            Array.Reverse(b);
                            for(int i = 0; i < b.Length; i++)
                            {
                                dataToWrite.Add(b[i]);
                            }
                        }
                        //Write here so we can do an RW page w/ an indicator too.
                        await Task.Run(() =>
                        {
                            Utils.WriteModbus(_commsIfc, CommPort, BaudRate, Utils.StrToParity(ParitySelection), curItem.ModbusAddr - 40001, curItem.NumRegs, SlaveIDVal, dataToWrite, SingleWireChecked);
                        });
                        // The byte list is reused for the next row, so it is emptied after each
                        // write.
                        dataToWrite.Clear();
                    }
                }
                ShowSpinnerOnConfigPage = false;
                ShowWriteButton = true;
                ShowReadButton = true;
                ShowDisConnButton = true;
                DoingReadWriteModbus = false;
            }

        }

        /// <summary>
        /// After a Yes, waits for polling to finish and writes the value 1 (bytes 0, 1) to one
        /// register at address 604. That address is passed as is, without the 40001 offset used for
        /// description items.
        /// </summary>
        private async void FactoryResetCMDImpl()
        {
            List<byte> dataBytes = new List<byte>();
            var retVal = await Shell.Current.CurrentPage.DisplayAlert("Factory Reset", "Are you sure you wish to Reset the Device to Factory defaults?", "Yes", "Cancel");
            if (retVal)
            {
                dataBytes.Add(0);
                dataBytes.Add(1);
                while (IsPolling)
                {
                    Thread.Sleep(10);
                }
                _usingModbus = true;
                _modBusDev.WriteModbusHoldingRegs(SlaveIDVal, 604, 1, dataBytes);
                _usingModbus = false;
            }
        }
        /// <summary>
        /// Writes the header settings back to the device on a pool thread. The SID row goes first;
        /// once it is written, SlaveIDVal becomes the new ID, so after a 500 ms pause the other
        /// rows go to the device at its new address. Other writable rows follow in list order, and
        /// the first failed write alerts and stops the rest. An exception restores the buttons and
        /// is sent to Sentry.
        /// </summary>
        private async void WriteConfigDataCMDImpl()
        {
            try
            {
                ShowWriteButton = false;
                ShowReadButton = false;
                ShowDisConnButton = false;
                ShowSpinnerOnConfigPage = true;
                List<byte> dataBytes = null;
                await Task.Run(async () =>
                {
                    DeviceHeaderItem SIDItem = null;
                    DeviceHeaderItem BaudItem = null;
                    DeviceHeaderItem ParityItem = null;
                    foreach (var item in ConfigData)
                    {
                        // The SID row is matched by exact name, the baud row by any name
                        // containing baud, and the parity row by the name parity in any case; with
                        // several matches the last one wins.
                        if (item.Name.Equals("SID"))
                        {
                            SIDItem = item;
                        }
                        if (item.Name.ToLower().Contains("baud"))
                        {
                            BaudItem = item;
                        }
                        if (item.Name.ToLower().Equals("parity"))
                        {
                            ParityItem = item;
                        }
                    }
                    if (SIDItem != null)
                    {
                        dataBytes = GetDataBytesForWrite(SIDItem);
                        while (IsPolling)
                        {
                            Thread.Sleep(10);
                        }
                        _usingModbus = true;
                        var retVal = _modBusDev.WriteModbusHoldingRegs(SlaveIDVal, int.Parse(SIDItem.ModBusAddr) - 40001, SIDItem.NumRegs, dataBytes);
                        _usingModbus = false;
                        // WriteModbusHoldingRegs reports its result as text, and Failed anywhere
                        // in that text counts as a failed write.
                        if (retVal.Contains("Failed"))
                        {
                            ExeOnMainThread(AlertWriteErrorImpl);
                        }
                        else
                        {
                            var outStr = $"Wrote SID {dataBytes[1]} at Modbus Address {SIDItem.ModBusAddr}.  Previous SID: {SlaveIDVal}; at {DateTime.Now.Second}:{DateTime.Now.Millisecond}";
                            UserSID = SIDItem.Value;
                            // The new ID must be numeric text; every later request in this pass
                            // uses it.
                            SlaveIDVal = int.Parse(SIDItem.Value);
                            await Task.Delay(500);
                        }
                    }
                    foreach (var curItem in ConfigData)
                    {
                        // Read-only rows, and the SID row written above, are skipped.
                        if (!curItem.AccessRights.ToLower().Contains("ro") && !curItem.Name.Equals("SID"))
                        {
                            if (!curItem.Name.ToLower().Contains("factory") || !curItem.Name.ToLower().Contains("reset"))
                            {
                                dataBytes = GetDataBytesForWrite(curItem);
                                while (IsPolling)
                                {
                                    Thread.Sleep(10);
                                }
                                _usingModbus = true;
                                var retVal = _modBusDev.WriteModbusHoldingRegs(SlaveIDVal, int.Parse(curItem.ModBusAddr) - 40001, curItem.NumRegs, dataBytes);
                                _usingModbus = false;
                                if (retVal.Contains("Failed"))
                                {
                                    ExeOnMainThread(AlertWriteErrorImpl);
                                    break;
                                }
                                else
                                {
                                    // After each successful write, the connection settings are
                                    // copied from the header's parity and baud rows, so later
                                    // connects use what was just written.
                                    ParitySelection = ParityItem.SelectedValue;
                                    BaudRate = BaudItem.SelectedValue;
                                }
                            }
                        }
                    }
                });
                ShowSpinnerOnConfigPage = false;
                ShowWriteButton = true;
                ShowReadButton = true;
                ShowDisConnButton = true;
            }
            catch(Exception e)
            {
                ShowSpinnerOnConfigPage = false;
                ShowWriteButton = true;
                ShowReadButton = true;
                ShowDisConnButton = true;
                var expEvent = new SentryEvent()
                {
                    Message = "Exception while Writing config",
                    Level = SentryLevel.Error,
                };
                expEvent.SetTags(new KeyValuePair<string, string>[]{
                       new KeyValuePair<string, string>("User", System.Environment.UserName)
                });
                SentrySdk.CaptureEvent(expEvent);
                SentrySdk.CaptureException(e);
            }

        }

        /// <summary>
        /// Builds register bytes for a header item. Byte-sized values go in the low byte of the
        /// last register, with zeros before it: NumRegs 2 and value 5 give 0, 0, 0, 5. Unsigned
        /// ints go high byte first, as the device reads them. Strings are UTF-8, padded with zeros
        /// to NumRegs * 2 bytes; a longer string is not cut. An unhandled ValueType gives an empty
        /// list.
        /// </summary>
        private List<byte> GetDataBytesForWrite(DeviceHeaderItem curItem)
        {
            List<byte> retVal = new List<byte>();
            // Combo rows turn the chosen text into its number through SingleValuesDict before
            // encoding.
            if (curItem.EditorType.Contains("combo"))
            {
                if (curItem.ValueType.Equals("unsignedbyte"))
                {
                    for (int numReg = 0; numReg < curItem.NumRegs - 1; numReg++)
                    {
                        retVal.Add(0);
                        retVal.Add(0);
                    }
                    var valToConv = curItem.SingleValuesDict[curItem.SelectedValue];
                    retVal.Add(0);
                    retVal.Add((byte)valToConv);
                }
                else if (curItem.ValueType.Equals("unsignedint"))
                {
                    var valToConv = curItem.SingleValuesDict[curItem.SelectedValue];
                    //Byte order: D C | B A Where D is highest byte/numReg is 1; for two bytes the B is pos 3 w/ A following
                    //Convert to 16 bit
                    if (curItem.NumRegs == 1)
                    {
                        // BitConverter gives little-endian bytes, so reversing them sends the
                        // register high byte first: 0x1234 becomes 12 34.
                        var tmpBytes = BitConverter.GetBytes((ushort)valToConv);
                        retVal.AddRange(Enumerable.Reverse(tmpBytes));
                    }
                    else if (curItem.NumRegs == 2)
                    {
                        var tmpBytes = BitConverter.GetBytes((uint)valToConv);
                        retVal.AddRange(Enumerable.Reverse(tmpBytes));
                    }
                }
            }
            else if (curItem.ValueType.Equals("unsignedbyte"))
            {
                for (int numReg = 0; numReg < curItem.NumRegs - 1; numReg++)
                {
                    retVal.Add(0);
                    retVal.Add(0);
                }
                retVal.Add(0);
                var valToAdd = byte.Parse(curItem.Value);
                retVal.Add(valToAdd);
            }
            else if (curItem.ValueType.Equals("unsignedint"))
            {
                // The zeroed two-byte array is replaced only for one or two registers; any other
                // count sends those two zero bytes.
                byte[] tmpBytes = new byte[2];
                if (curItem.NumRegs == 1)
                { 
                    tmpBytes = BitConverter.GetBytes(ushort.Parse(curItem.Value));
                }
                 else if (curItem.NumRegs == 2)
                {
                    tmpBytes = BitConverter.GetBytes(uint.Parse(curItem.Value));
                }
                retVal.AddRange(Enumerable.Reverse(tmpBytes));
            }
            else if (curItem.ValueType.Equals("string"))
            {
                // A string longer than NumRegs × 2 bytes is sent in full.
                var strBytes = System.Text.Encoding.UTF8.GetBytes(curItem.Value);
                retVal.AddRange(strBytes);
                if(strBytes.Length < (curItem.NumRegs*2))
                {
                    for(int i = strBytes.Length; i < (curItem.NumRegs*2); i++)
                    {
                        retVal.Add(0);
                    }
                }    
            }

            return retVal;
        }

        /// <summary>
        /// Toggles a group on the parameters page. Collapsing parks the full group in
        /// HiddenAllParamsGroups and puts a placeholder of the same name, with one emptyeditor row
        /// and an uparrow icon, at the same position. Expanding finds the parked group by name and
        /// puts it back there. Each change builds a new collection and assigns it on the main
        /// thread.
        /// </summary>
        private void TapOnAllParamsGroupImpl(object obj)
        {
            var clickedGrp = (DataItemDispRowGrp)obj;
            if (clickedGrp.GroupIcon.Contains("downarrow"))
            {
                //Get rid of actual group (add to alternative list)
                HiddenAllParamsGroups.Add(clickedGrp);
                var tmpGrps = new ObservableCollection<DataItemDispRowGrp>();
                foreach (var curGrp in AllParamsGroups)
                {
                    tmpGrps.Add(curGrp);
                }
                // The position is kept so the placeholder appears where the group was.
                var foundIdx = tmpGrps.IndexOf(clickedGrp);
                tmpGrps.RemoveAt(foundIdx);
                //Add an empty group
                var grpItems = new List<DataItemDispRow>();
                var newRow = new DataItemDispRow();
                newRow.Name = "Why";
                newRow.Value = "6";
                newRow.EditorType = "emptyeditor";
                grpItems.Add(newRow);
                var bareBonesGrp = new DataItemDispRowGrp(clickedGrp.Name, grpItems);
                bareBonesGrp.GroupIcon = "uparrow.png";
                tmpGrps.Insert(foundIdx, bareBonesGrp);
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    AllParamsGroups = tmpGrps;
                });
            }
            else
            {
                //Find index we want in AllParams
                var indexOfGrp = AllParamsGroups.IndexOf(clickedGrp);
                //Find name in Hidden AllParams
                DataItemDispRowGrp fullGroup = null;
                // The parked group is taken out of the hidden list as it is restored, so a later
                // collapse can park it again.
                foreach (var curGrp in HiddenAllParamsGroups)
                {
                    if(curGrp.Name.Equals(clickedGrp.Name))
                    {
                        fullGroup = curGrp;
                        HiddenAllParamsGroups.Remove(curGrp);
                        break;
                    }
                }
                //Create new list
                var tmpGrps = new ObservableCollection<DataItemDispRowGrp>();
                foreach (var curGrp in AllParamsGroups)
                {
                    tmpGrps.Add(curGrp);
                }
                // The placeholder is removed here and the full group inserted at the same index.
                // Without a parked group of that name, the new list is never assigned and the page
                // keeps showing the placeholder.
                tmpGrps.RemoveAt(indexOfGrp);
                //UpdateGrp w/ full items
                if (tmpGrps.Count == 0)
                {
                    // When the placeholder was the only group, the list is rebuilt from the full
                    // group alone.
                    if (fullGroup != null)
                    {
                        tmpGrps.Add(fullGroup);
                        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AllParamsGroups = tmpGrps;
                                WriteoutFullGroup(AllParamsGroups[0]);
                            });
                    }
                }
                else if (fullGroup != null)
                {
                    Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                        {
                            tmpGrps.Insert(indexOfGrp, fullGroup);
                            AllParamsGroups = tmpGrps;
                        });
                }
            }
        }

        private void WriteoutFullGroup(DataItemDispRowGrp fullGroup)
        {
            foreach (var val in fullGroup)
            {
                var str = $"{val.Name},{val.EditorType}";
            }
        }

        /// <summary>
        /// Writes edited parameters on a pool thread. CheckForChangesInAllParamsGrps first copies
        /// edits from the grouped rows into AllParamsData. Each writable row is then sent when its
        /// value differs from OrigValue, and a combo row with a bit position is always sent. The
        /// first failed write alerts and stops the pass, and a successful write makes the sent
        /// value the new OrigValue.
        /// </summary>
        private async void WriteDataItemsCMDImpl()
        {
            try
            {
                ShowWriteButton = false;
                ShowReadButton = false;
                ShowDisConnButton = false;
                ShowSpinnerOnConfigPage = true;
                CheckForChangesInAllParamsGrps();
                await Task.Run(() =>
                {
                    // WroteChgs marks the bit-field rows already written in this pass only.
                    AllParamsData.ToList().ForEach(row => row.WroteChgs = false);
                    foreach (var curItem in AllParamsData)
                    {
                        if (!curItem.AccessRights.ToLower().Contains("ro") && !curItem.WroteChgs)
                        {
                            List<byte> newDataBytes = new List<byte>();
                            if (curItem.EditorType.Contains("combo"))
                            {
                                // SingleValDispStrs was filled in the same loop as
                                // SingleValuesDict, so the combo's selected index picks the
                                // matching key from the key list.
                                var singKeys = new List<string>(curItem.SingleValuesDict.Keys);
                                var selItem = singKeys[curItem.SelectedValueIdx];
                                var valToConv = curItem.SingleValuesDict[selItem];
                                if (!curItem.OrigValue.Equals(valToConv.ToString()) || (curItem.BitPos != -1))
                                {
                                    if (curItem.ValueType.Equals("unsignedbyte"))
                                    {
                                        // Bits of one register are shown as separate rows that
                                        // share ModBusAddr and sit next to each other. From this
                                        // row on, the run of rows with that address is ORed
                                        // together, each value shifted to its bit position: 1 at
                                        // bit 0 and 1 at bit 2 give 1 | 4 = 5. Every row in the
                                        // run is marked written so it is not sent again.
                                        if(curItem.BitPos != -1)
                                        {
                                            //Need to compute full value
                                            var startIdx = AllParamsData.IndexOf(curItem);
                                            var endIdx = startIdx;
                                            while (endIdx < AllParamsData.Count && curItem.ModBusAddr == AllParamsData[endIdx].ModBusAddr)
                                            {
                                                endIdx++;
                                            }
                                            var returnedValue = 0; 
                                            for(int i =  startIdx; i < endIdx; i++)
                                            {
                                                var singKeys1 = new List<string>(AllParamsData[i].SingleValuesDict.Keys);
                                                selItem = singKeys1[AllParamsData[i].SelectedValueIdx];
                                                valToConv = AllParamsData[i].SingleValuesDict[selItem];
                                                returnedValue = returnedValue | (valToConv<<AllParamsData[i].BitPos);
                                                AllParamsData[i].WroteChgs = true;
                                            }
                                            valToConv = returnedValue;
                                        }
                                        for (int numReg = 0; numReg < curItem.NumRegs - 1; numReg++)
                                        {
                                            newDataBytes.Add(0);
                                            newDataBytes.Add(0);
                                        }
                                        newDataBytes.Add(0);
                                        // Scaled values are divided back before sending, the
                                        // inverse of the multiply in GetValueFromModbus: 50 with
                                        // scale 0.5 becomes 100.
                                        if (curItem.ScaleFactor > 0)
                                        {
                                            valToConv = (int)(valToConv / curItem.ScaleFactor);
                                        }
                                        newDataBytes.Add((byte)valToConv);
                                    }
                                    else if (curItem.ValueType.Equals("unsignedint"))
                                    {
                                        //Byte order: D C | B A Where D is highest byte/numReg is 1; for two bytes the B is pos 3 w/ A following
                                        if (curItem.NumRegs == 1)
                                        {
                                            if (curItem.ScaleFactor > 0)
                                            {
                                                valToConv = (int)(valToConv / curItem.ScaleFactor);
                                            }
                                            // The ushort cast keeps the low 16 bits, and reversing
                                            // sends them high byte first.
                                            var tmp = BitConverter.GetBytes((ushort)valToConv);
                                            Array.Reverse(tmp);
                                            newDataBytes.AddRange(tmp);
                                        }
                                        else if (curItem.NumRegs == 2)
                                        {
                                            if (curItem.ScaleFactor > 0)
                                            {
                                                valToConv = (int)(valToConv / curItem.ScaleFactor);
                                            }
                                            var tmp = BitConverter.GetBytes((uint)valToConv);
                                            Array.Reverse(tmp);
                                            newDataBytes.AddRange(tmp);
                                        }
                                    }
                                    while (IsPolling)
                                    {
                                        Thread.Sleep(10);
                                    }
                                    _usingModbus = true;
                                    var retVal = _modBusDev.WriteModbusHoldingRegs(SlaveIDVal, int.Parse(curItem.ModBusAddr) - 40001, curItem.NumRegs, newDataBytes);
                                    _usingModbus = false;
                                    if (retVal.Contains("Failed"))
                                    {
                                        ExeOnMainThread(AlertWriteErrorImpl);
                                        break;
                                    }
                                    else
                                    {
                                        curItem.OrigValue = valToConv.ToString();
                                    }
                                }
                            }
                            else
                            {
                                // Text and number rows are written only when their text differs
                                // from what was last read or written.
                                if (!curItem.OrigValue.Equals(curItem.Value))
                                {
                                    if (curItem.ValueType.Equals("unsignedbyte"))
                                    {
                                        for (int numReg = 0; numReg < curItem.NumRegs - 1; numReg++)
                                        {
                                            newDataBytes.Add(0);
                                            newDataBytes.Add(0);
                                        }
                                        newDataBytes.Add(0);
                                        // Byte rows need text from 0 to 255. The value is then
                                        // divided by a positive scale and cast back to a byte.
                                        var newValToAdd = byte.Parse(curItem.Value);
                                        if (curItem.ScaleFactor > 0)
                                        {
                                            newValToAdd = (byte)(newValToAdd / curItem.ScaleFactor);
                                        }
                                        newDataBytes.Add(newValToAdd);
                                    }
                                    else if (curItem.ValueType.Equals("unsignedint"))
                                    {
                                        var newByteData = new byte[2];
                                        if (curItem.NumRegs == 1)
                                        {
                                            // One-register unsigned rows need text from 0 to 65535
                                            // before scaling.
                                            var valToConv = ushort.Parse(curItem.Value);
                                            //ScaledItems
                                            if (curItem.ScaleFactor > 0)
                                            {
                                                valToConv = (ushort)(valToConv / curItem.ScaleFactor);
                                            }
                                            newByteData = BitConverter.GetBytes(valToConv);
                                            Array.Reverse(newByteData);

                                        }
                                        else if (curItem.NumRegs == 2)
                                        {
                                            var valToConv = uint.Parse(curItem.Value);
                                            if (curItem.ScaleFactor > 0)
                                            {
                                                valToConv = (uint)(valToConv / curItem.ScaleFactor);
                                            }
                                            newByteData = BitConverter.GetBytes(valToConv);
                                            Array.Reverse(newByteData);

                                        }
                                        newDataBytes.AddRange(newByteData);
                                    }
                                    else if (curItem.ValueType.Equals("string"))
                                    {
                                        // Strings are padded with zeros to NumRegs × 2 bytes, as
                                        // in GetDataBytesForWrite.
                                        var strBytes = System.Text.Encoding.UTF8.GetBytes(curItem.Value);
                                        newDataBytes.AddRange(strBytes);
                                        if (strBytes.Length < (curItem.NumRegs * 2))
                                        {
                                            for (int i = strBytes.Length; i < (curItem.NumRegs * 2); i++)
                                            {
                                                newDataBytes.Add(0);
                                            }
                                        }
                                    }
                                    while (IsPolling)
                                    {
                                        Thread.Sleep(10);
                                    }
                                    _usingModbus = true;
                                    var retVal = _modBusDev.WriteModbusHoldingRegs(SlaveIDVal, int.Parse(curItem.ModBusAddr) - 40001, curItem.NumRegs, newDataBytes);
                                    _usingModbus = false;
                                    if (retVal.Contains("Failed"))
                                    {
                                        ExeOnMainThread(AlertWriteErrorImpl);
                                        break;
                                    }
                                    else
                                    {
                                        curItem.OrigValue = curItem.Value;
                                    }
                                }
                            }
                        }
                    }
                });
                
                ShowSpinnerOnConfigPage = false;
                ShowWriteButton = true;
                ShowReadButton = true;
                ShowDisConnButton = true;
            }
            catch(Exception e)
            {
                ShowSpinnerOnConfigPage = false;
                ShowWriteButton = true;
                ShowReadButton = true;
                ShowDisConnButton = true;
                var expEvent = new SentryEvent()
                {
                    Message = "Exception while Writing config",
                    Level = SentryLevel.Error,
                };
                expEvent.SetTags(new KeyValuePair<string, string>[]{
                       new KeyValuePair<string, string>("User", System.Environment.UserName)
                });
                SentrySdk.CaptureEvent(expEvent);
                SentrySdk.CaptureException(e);
            }

        }

        /// <summary>
        /// Copies edited values from the grouped rows into AllParamsData rows with the same name,
        /// skipping label rows: combo rows copy the selection and the others copy the text. For
        /// each grouped row, only the first differing match is updated, and the result tells
        /// whether anything changed. Rows shared by both lists, as BuildAllParamsDisplayList builds
        /// them, never differ.
        /// </summary>
        private bool CheckForChangesInAllParamsGrps()
        {
            bool retVal = false;
            //Iterate through Groups
            foreach(var grp in AllParamsGroups)
            {
                //Within the Grp iterate through changed values
                foreach(var curItem in grp)
                {
                    if(!curItem.EditorType.ToLower().Contains("label"))
                    {
                        foreach(var allParams in AllParamsData)
                        {
                            if (allParams.Name == curItem.Name)
                            {
                                if (allParams.EditorType.ToLower().Contains("combo"))
                                {
                                    if(allParams.SelectedValue != curItem.SelectedValue)
                                    {
                                        retVal = true;
                                        allParams.SelectedValue = curItem.SelectedValue;
                                        break;
                                    }
                                }
                                else
                                {
                                    if(allParams.Value != curItem.Value)
                                    {
                                        retVal = true;
                                        allParams.Value = curItem.Value;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return retVal;
        }
        
        private void XmlReader_ErrorHandler(string msg, LxErrorSeverity severity, LxErrorCode errorCode, TextLocation location, object targetObject)
        {
            Console.WriteLine($"{severity}:{errorCode}:{location} {msg}");
            // Each reported problem is written to the console and sets the shared flag.
            // Non-terminal problems let reading go on, and TryToConnect still returns false for
            // the attempt.
            _xmlError = true;
            // Stop the deserialization process if a terminal error was reported
            if (severity == LxErrorSeverity.Terminal)
                throw new LxSerializationException(msg, severity, errorCode, location, targetObject);
        }

        /// <summary>
        /// The setters here pass their names as text; with no argument, the calling member's name
        /// is used.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName]string name = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        #endregion Command Implementations

        #region Public Methods
        /// <summary>
        /// Appends the Modbus RTU CRC-16 to a frame, low byte first. For the ASCII bytes 123456789
        /// the CRC is 0x4B37, so 0x37 and then 0x4B are added.
        /// </summary>
        public static void ModbusCRC(List<byte> command)
        {
            var crc = CRC(command.ToArray());
            command.Add(Convert.ToByte(crc & 255));
            command.Add(Convert.ToByte(crc >> 8));
        }
        private static int CRC(byte[] buf)
        {
            // CRC-16 with start value 0xFFFF and reflected polynomial 0xA001, taking each byte
            // least significant bit first; the result fits in 16 bits.
            ushort crc = 0xFFFF;

            for (int pos = 0; pos < buf.Length; pos++)
            {
                crc ^= buf[pos];          // XOR byte into least sig. byte of crc

                for (int i = 8; i != 0; i--)
                {    // Loop over each bit
                    if ((crc & 0x0001) != 0)
                    {      // If the LSB is set
                        crc >>= 1;                    // Shift right and XOR 0xA001
                        crc ^= 0xA001;
                    }
                    else                            // Else LSB is not set
                        crc >>= 1;                    // Just shift right
                }
            }
            return crc;
        }
        /// <summary>
        /// Creates a fresh ObmeRa.Device on the shared comms object, stores it in all three device
        /// fields and connects it; a result text containing Failed means no connection. On success
        /// the comms layer is configured again for the port, and true is returned.
        /// </summary>
        public async Task<bool> SetupModBus(int baudRateVal, string commPort, Parity paritySel, int slaveID)
        {
            bool retVal = false;
            _rawDev = new ObmeRa.Device(_commsIfc);
            _theDevice = _rawDev;
            _modBusDev = _rawDev;
            var singleWire = SingleWireChecked;
            // This parity comes from ParitySelection, while the comms setup below uses paritySel;
            // TryToConnect passes the same selection for both.
            string connSucceeded = await _theDevice.ConnectAsync(0, Utils.StrToParity(ParitySelection), 1, baudRateVal, 1, "Serial", commPort, "", 0, slaveID, singleWire, "", null);
            if (!connSucceeded.Contains("Failed"))
            {
                    var cancelTokenSource = new CancellationTokenSource();
                    var cancelToken = cancelTokenSource.Token;
                    _commsIfc.ConfigureCommsWEcho(Comms.TimeoutPolicy.NoTimeout, 0, commPort, Comms.ConnectionType.Serial, 1, baudRateVal, new List<int> { 1000 }, paritySel, cancelToken, "", 0, SingleWireChecked);
                    retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// One poll cycle, run from the timer on a pool thread or directly by PollOnceCMDImpl. It
        /// does nothing unless items are loaded and no foreground operation holds the bus. It then
        /// reads the selected graph series, the table inputs and the indicators, marshals bound
        /// collection changes to the main thread, lengthens the timer period after a slow cycle,
        /// and clears IsPolling at the end.
        /// </summary>
        public void PollModBus()
        {
            try
            {
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                if ((DevDataItemsCol.Count > 0) && (!_usingModbus))
                {
                    if (UsingGraph)
                    {
                        //check for null
                        if (ChartData == null)
                        {
                            ChartData = new ObservableCollection<DataPoint>();
                        }
                        // The bus is marked busy only around the graph and table reads.
                        _usingModbus = true;
                        var resultListByAddr = new Dictionary<uint, List<byte>>();
                        foreach (var curItem in GraphListToPoll)
                        {

                            //Only call Modbus to update LastPoint of selected series to save time;
                            if (curItem.ID.Equals(SelectedSeries))
                            {
                                var addr = (int)(curItem.ModbusAddr);
                                // The request asks for BitLen / 16 registers, so two for a 32-bit
                                // item.
                                var modData = _modBusDev.ReadModbusHoldingRegs(SlaveIDVal, addr-40001, (byte)(curItem.BitLen/16));
                                
                                var valueType = "";
                                string dataType = "";
                                DataTypeCls foundType = null;
                                // Only a single unconditioned type is resolved here; its ID is
                                // replaced by the base type name when it is declared in
                                // TheModel.DataTypes.
                                if ((curItem.DataTypes.Count == 1) && (curItem.DataTypes[0].Cond == null))
                                {
                                    dataType = curItem.DataTypes[0].ID;
                                    //Does it need to be translated?
                                    foundType = FindDataTypeInList(dataType);
                                    if (foundType != null)
                                    {
                                        dataType = foundType.Type;
                                    }
                                }

                                if (modData != null)
                                {
                                    resultListByAddr.Add((uint)addr, modData);
                                    // A decimal display format gives invariant text (FormatValue); other
                                    // values come in the current culture.
                                    var curText = GetValueFromModbus(modData, dataType, curItem.DispFormat, curItem.ScaleFactor, curItem.BitPos, curItem.NumRegs, out valueType);
                                    var curVal = double.TryParse(curText, NumberStyles.Float, CultureInfo.InvariantCulture, out double invVal) ? invVal : double.Parse(curText);
                                    var newPt = new DataPoint(0d, 0d, "");
                                    newPt.TimeVal = DateTime.Now;
                                    newPt.YValue = curVal;
                                    // ChartData is bound to the chart, so it is changed only
                                    // through the main thread; the point limit is checked there
                                    // too, after the add has run.
                                    ExeOnMainThread(() =>
                                    {
                                        ChartData.Add(newPt);
                                        if (ChartData.Count > MAXNUMDEMOGRAPHPTS)
                                        {
                                            ChartData.RemoveAt(0);
                                        }
                                    });
                                    var lastNameTmp1 = "";
                                    var lastNameTmp2 = "";
                                    var lastUnits2 = "";
                                    //if variable name use dictionary to look up current name/units
                                    if (curItem.Name.Contains("@series"))
                                    {
                                        // @series names take the current name and units from the
                                        // selected series' variable, read from the device during
                                        // this cycle.
                                        var curVarRef = chartSeriesDict[SelectedSeries].VarRef;
                                        UpdateLastNameDetailsDuringPolling(curVarRef, out lastNameTmp2, out lastUnits2);
                                        lastNameTmp1 = lastNameTmp2;
                                    }
                                    else
                                    {
                                        lastNameTmp1 = curItem.Name;
                                    }

                                    // Units containing @series are replaced by the units from the
                                    // variable lookup; other units are shown as written, in
                                    // brackets after the name.
                                    if (!string.IsNullOrEmpty(curItem.Units))
                                    {
                                        if (curItem.Units.Contains("@series"))
                                        {
                                            lastNameTmp1 = lastNameTmp1 + " (" + lastUnits2 + ")";
                                        }
                                        else
                                        {
                                            lastNameTmp1 = lastNameTmp1 + " (" + curItem.Units + ")";
                                        }
                                    }
                                    // The label value is rounded to two places, so 3.14159 shows
                                    // as 3.14.
                                    LastPoint1 = new DataPoint(newPt.XValue, (Math.Round(newPt.YValue * 100) / 100), lastNameTmp1);
                                }
                            }
                        }
                        _usingModbus = false;
                    }
                    if (UsingTable)
                    {
                        // The table is cleared and refilled on every cycle.
                        _usingModbus = true;
                        // TableData is bound to the table, so it is changed only through the main
                        // thread, in the order of the reads.
                        ExeOnMainThread(TableData.Clear);
                        foreach (var curItem in TableListToPoll)
                        {
                            var modData = _modBusDev.ReadModbusHoldingRegs(SlaveIDVal, (int)curItem.ModbusAddr - 40001, (byte)(curItem.BitLen / 16));
                            if (modData != null)
                            {
                                //Figure out datatype of returned value
                                var dataType = "";
                                // The table passes the type reference ID itself, or the ID chosen
                                // by condition, without translating it through TheModel.DataTypes,
                                // so GetValueFromModbus matches on the text of that ID.
                                if ((curItem.DataTypes.Count == 1) && (curItem.DataTypes[0].Cond == null))
                                {
                                    dataType = curItem.DataTypes[0].ID;
                                }
                                else
                                {
                                    //Need to Figure it out from conditions
                                    dataType = FindDataTypeFromCond(curItem);
                                }
                                //Not found in any condition
                                if (!dataType.Equals("NotFound"))
                                {
                                    var valueType = "";
                                    var val = GetValueFromModbus(modData, dataType, curItem.DispFormat, curItem.ScaleFactor, curItem.BitPos, curItem.NumRegs, out valueType);
                                    var newItem = new TableDataRow();
                                    newItem.CurTime = DateTime.Now;
                                    newItem.Name = curItem.Name;
                                    newItem.Value = val;
                                    ExeOnMainThread(() => TableData.Add(newItem));
                                }
                            }
                        }
                        _usingModbus = false;
                    }
                    // Indicator polling runs only when indicators were set up. IndListToPoll and
                    // IndData were filled together, one entry per indicator, so index i pairs an
                    // item with its states.
                    if (IndData.Count > 0)
                    {
                        var tmpData = new List<IndItemData>();
                        int i = 0;
                        foreach (var curIndItem in IndListToPoll)
                        {
                            // A clone receives the new value and colour, so the bound list is
                            // swapped in one step instead of edited in place.
                            var curItem = IndData[i].Clone();
                            var returnedModDat = new List<byte>();
                            returnedModDat = _modBusDev.ReadModbusHoldingRegs(SlaveIDVal, (int)curIndItem.ModbusAddr - 40001, (byte)(curIndItem.BitLen / 16));
                            if (returnedModDat != null)
                            {
                                var val = returnedModDat[3] * 256 + returnedModDat[4];
                                curItem.Value = val.ToString();
                                //Look for match to int
                                var colorName = "";
                                foreach (var curState in IndData[i].IndStates)
                                {
                                    if (curState.Key == val)
                                    {
                                        colorName = curState.Value;
                                        break;
                                    }
                                }

                                // A value with no matching state shows red, as at connect time.
                                curItem.FillColor = (!string.IsNullOrEmpty(colorName)) ? _brushes[colorName] : _brushes["Red"];
                                tmpData.Add(curItem);
                            }
                            i++;
                        }
                        // IndData is replaced only when at least one indicator read succeeded.
                        if (tmpData.Count > 0)
                        {
                            IndData = tmpData;
                        }
                    }
                    var elapsedTime = stopWatch.ElapsedMilliseconds;
                    stopWatch.Stop();
                    // A cycle taking more than half the period adds one second to it. At 1000 ms,
                    // a 600 ms cycle sets the period to 2000 ms and restarts the timer after 150
                    // ms.
                    if (!_pollingOnce && (elapsedTime > (0.5 * _pollingTime)))
                    {
                        _pollingTime += 1000;
                        dataTimer.Change(150, _pollingTime);
                    }
                }
                // Clearing the flag ends the cycle for TimerTask and releases any foreground wait
                // loop.
                IsPolling = false;
            }
            catch (Exception)
            {
                // A failed cycle releases the bus and the flag too, so polling and the
                // foreground wait loops go on.
                _usingModbus = false;
                IsPolling = false;
            }
        }
        public void ReadModbus_wDataRcvEvent()
        {
            var mySerialPort = new SerialPort("COM4");
            mySerialPort.BaudRate = 19200;
            mySerialPort.Parity = Parity.None;
            mySerialPort.StopBits = StopBits.One;
            mySerialPort.DataBits = 8;
            mySerialPort.Handshake = Handshake.None;
            mySerialPort.RtsEnable = true;
            mySerialPort.Open();
            var txBytes = new List<byte>()
            {
                0x01,
                0x03,
                0x00,
                0x00,
                0x00,
                0x58,
                0x44,
                0x30
            };
            mySerialPort.Write(txBytes.ToArray(), 0, txBytes.Count);
            var bytesToRead = 0;
            for (int i = 0; i < 4; i++)
            {
                bytesToRead = mySerialPort.BytesToRead;
                Thread.Sleep(500);
            }
            mySerialPort.Close();
        }

        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            var indata = sp.ReadExisting();
            System.Console.WriteLine("Data Received:");
            System.Console.Write(indata);
        }

        /// <summary>
        /// Reads an XML feed of the form updates/product with id, ver and loc attributes; only the
        /// product with id "BellaNiaConfig" counts. It returns true and stores the download
        /// location only for a strictly newer version whose location is an absolute https URI. Any
        /// failure returns false.
        /// </summary>
        private async Task<bool> CheckForUpdates()
        {
            bool ret = false;
            try
            {
               // The UpdateFeedUrl preference overrides the built-in feed address.
               var url=Preferences.Default.Get("UpdateFeedUrl", "https://updates.example/cs/idcplg?IdcService=GET_FILE&dDocName=b_4206832&RevisionSelectionMethod=Latest&Rendition=web");
                using (var client = new HttpClient())
                {
                    // Some hosting services (including GitHub) require the UserAgent header...
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; BellaNia/2.5)");
                    using (var resp = await client.GetAsync(url))
                    {
                        resp.EnsureSuccessStatusCode();
                        var xml = await resp.Content.ReadAsStringAsync();

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xml);
                        // A feed without an updates root makes SelectSingleNode return null, and
                        // the next call throws into the catch, giving false.
                        var nodes = doc.SelectSingleNode("updates").SelectNodes("product");
                        foreach (XmlNode node in nodes)
                        {
                            if (node != null)
                            {
                                if (node.Attributes["id"].InnerText == "BellaNiaConfig")
                                {
                                    _newVersion = node.Attributes["ver"].InnerText;
                                    var myVer = new Version(_newVersion);
                                    // not newer version
                                    if (myVer.CompareTo(_currentVersion) <= 0)
                                    {
                                        break;
                                    }
                                    var loc = node.Attributes["loc"].InnerText;
                                    // Only an absolute https location is kept; anything else ends
                                    // the search with false.
                                    if (!Uri.TryCreate(loc, UriKind.Absolute, out var locUri) || locUri.Scheme != Uri.UriSchemeHttps)
                                    {
                                        break;
                                    }
                                    _updatePath = loc;
                                    ret = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                ret = false;
                // The Sentry report has its own guard, so a reporting failure does not escape the
                // method.
                try
                {
                    var expEvent = new SentryEvent()
                    {
                        Message = "Exception in CheckForUpdates",
                        Level = SentryLevel.Error,
                    };
                    expEvent.SetTags(new KeyValuePair<string, string>[]{
                       new KeyValuePair<string, string>("User", System.Environment.UserName)
                    });
                    SentrySdk.CaptureEvent(expEvent);
                    SentrySdk.CaptureException(e);
                }
                catch(Exception)
                {
                }

            }
            return ret;
            
        }
        /// <summary>
        /// Asks the user, then downloads the installer from the stored https location to the
        /// desktop under a fixed file name and quits the app once the download finishes. A failed
        /// download is sent to Sentry and the app stays open; nothing is downloaded when no
        /// location was stored.
        /// </summary>
        private async void AppUpdateCMDImpl()
        {
            var str = $"Current Version: {_curVersion}\nNew version is: {_newVersion}\nTo Upgrade, click the OK button below.  An installer will then be downloaded to the desktop.";
            if (await Application.Current.MainPage.DisplayAlert("BellaNia Update?", str, "OK", "Cancel"))
            {
                // The installer goes to the current user's desktop folder.
                string savedPath = Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                System.Net.WebClient wc = new System.Net.WebClient();
                
                if (!string.IsNullOrEmpty(_updatePath))
                {
                    var fileName = "BellaNiaInstaller.msix";
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        string newFilePath = Path.Combine(savedPath, fileName);
                        try
                        {
                            // DownloadFile blocks until the file is written, so the app quits only
                            // after a complete download.
                            wc.DownloadFile(_updatePath, newFilePath);
                            ExitCMDImpl();
                        }
                        catch(Exception e)
                        {
                            try
                            {
                                var expEvent = new SentryEvent()
                                {
                                    Message = "Exception in AppUpdateCMDImpl",
                                    Level = SentryLevel.Error,
                                };
                                expEvent.SetTags(new KeyValuePair<string, string>[]{
                                   new KeyValuePair<string, string>("User", System.Environment.UserName)
                                });
                                SentrySdk.CaptureEvent(expEvent);
                                SentrySdk.CaptureException(e);
                            }
                            catch(Exception)
                            {
                            }                                
                        }
                    }

                }
            }


        }
        private void SaveCMDImpl()
        {
            var snapConfigSerializer = new LxSerializer<BellaNiaConfigElm>();
            var snapConfigReaderSettings = new LxReaderSettings();
            // Tell the De-serializer what method will be used in the event of an XML error
            snapConfigReaderSettings.ErrorHandler = XmlReader_ErrorHandler;
            var combinedPath = Path.Combine(Path.GetDirectoryName(_asmPath), "TemplateConfigFile.xml");
            snapConfigSerializer.Deserialize(combinedPath,snapConfigReaderSettings);
        }

        private void LoadCMDImpl()
        {
        }

        /// <summary>
        /// Closes the serial connection before quitting the app.
        /// </summary>
        private void ExitCMDImpl()
        {
            _commsIfc.DisposeConnection();
            Application.Current.Quit();
        }
        #endregion Public Methods

    }
}
