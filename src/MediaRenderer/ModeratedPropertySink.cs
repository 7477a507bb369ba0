using System;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows;

namespace DMCStack.MediaRenderer
{
    /// <summary>
    /// Holds a value and raises PropertyChanged for "Value". The timer runs on the application
    /// dispatcher, so Application.Current must exist when this is constructed.
    /// </summary>
    public class ModeratedPropertySink<T> : INotifyPropertyChanged where T: IComparable 
    {
        T _value;
        T _newValue;
        int _interval;
        DispatcherTimer _timer;
        
        public ModeratedPropertySink(int interval)
        {
            _interval = interval;
            _timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher);
            _timer.Interval = TimeSpan.FromMilliseconds(interval);
            _timer.Tick += new EventHandler(_timer_Tick);

            // Prevent a bunch of null checks
            PropertyChanged += new PropertyChangedEventHandler((s, e) => { });
        }

        public T Value
        {
            get { return _value; }
        }

        bool fFirstValueChange = true;
        /// <summary>
        /// Runs once after interval milliseconds pass with no SetValue. It raises only if the
        /// pending value differs from the current one.
        /// </summary>
        void _timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();

            if (!Equals(_value, _newValue))
            {
                _value = _newValue;
                PropertyChanged(this, new PropertyChangedEventArgs("Value"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void SetValue(T val)
        {
            // Minor Optimization
            if((val == null && _value == null) || (val != null && val.Equals(_newValue)))
                return;

            // The first change is raised at once; later ones wait for the timer.
            if (fFirstValueChange)
            {
                // reset this, you've now been told at least once.
                fFirstValueChange = false;

                _value = val;
                PropertyChanged(this, new PropertyChangedEventArgs("Value"));
            }

            // Don't want to step on our toes
            _newValue = val;

            // Stop followed by Start restarts the full interval, so a burst of sets keeps pushing
            // the tick back.
            _timer.Stop();
            _timer.Start();
        }
    }
}
