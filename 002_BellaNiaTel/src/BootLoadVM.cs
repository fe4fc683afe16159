using System.ComponentModel;

namespace BellaNiaTel
{
    /// <summary>
    /// State of the bootloader page. For now only the progress bar, which Bootload updates while it
    /// reads or writes blocks.
    /// </summary>
    public class BootLoadVM : INotifyPropertyChanged
    {
        private int _btLoadProgBarVal;
        private string _btLoadProgBarLabel = "";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Progress in percent (0 to 100).</summary>
        public int BtLoadProgBarVal
        {
            get => _btLoadProgBarVal;
            set
            {
                _btLoadProgBarVal = value;
                OnPropertyChanged("BtLoadProgBarVal");
                OnPropertyChanged("BtLoadProgress");
            }
        }

        /// <summary>The same progress as a fraction (0 to 1), as a ProgressBar takes it.</summary>
        public double BtLoadProgress => _btLoadProgBarVal / 100.0;

        public string BtLoadProgBarLabel
        {
            get => _btLoadProgBarLabel;
            set
            {
                _btLoadProgBarLabel = value;
                OnPropertyChanged("BtLoadProgBarLabel");
            }
        }

        public void UpdateBtLoadProgBar(int percent)
        {
            BtLoadProgBarVal = Math.Clamp(percent, 0, 100);
        }

        public void UpdateBtLoadProgBarLabel(string label)
        {
            BtLoadProgBarLabel = label;
        }

        public void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
