/*
 * Every property setter passes its own backing field to Set. A new value is stored and announced
 * by name through PropertyChanged, and a value equal to the stored one is dropped without an
 * event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DeviceManager.WPF.ViewModel
{
    /// <summary>
    /// The main window's DataContext. The tester tab binds the live readouts, which the
    /// connection thread sets, so every change raises PropertyChanged.
    /// </summary>
    public class ApplicationViewModel : INotifyPropertyChanged
    {
        private string language;
        private bool bluetoothDevice;
        private int bluetoothDeviceDelay;
        /// <summary>
        /// These are the backing fields of the readouts; only Battery is a double, and the others
        /// are whole numbers.
        /// </summary>
        private int rpm, speed, map, throttleTPS, lambda, waterTemperature, airTemperature, pot;
        private double battery;
        private int altitude, fuelPressure, downSwitch, upSwitch, pedalTPS, errorCode;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Language { get { return language; } set { Set(ref language, value); } }
        public bool BluetoothDevice { get { return bluetoothDevice; } set { Set(ref bluetoothDevice, value); } }
        public int BluetoothDeviceDelay { get { return bluetoothDeviceDelay; } set { Set(ref bluetoothDeviceDelay, value); } }

        public int RPM { get { return rpm; } set { Set(ref rpm, value); } }
        public int Speed { get { return speed; } set { Set(ref speed, value); } }
        public int Map { get { return map; } set { Set(ref map, value); } }
        public int ThrottleTPS { get { return throttleTPS; } set { Set(ref throttleTPS, value); } }
        public int Lambda { get { return lambda; } set { Set(ref lambda, value); } }
        public int WaterTemperature { get { return waterTemperature; } set { Set(ref waterTemperature, value); } }
        public int AirTemperature { get { return airTemperature; } set { Set(ref airTemperature, value); } }
        public int POT { get { return pot; } set { Set(ref pot, value); } }
        public double Battery { get { return battery; } set { Set(ref battery, value); } }
        public int Altitude { get { return altitude; } set { Set(ref altitude, value); } }
        public int FuelPressure { get { return fuelPressure; } set { Set(ref fuelPressure, value); } }
        public int DownSwitch { get { return downSwitch; } set { Set(ref downSwitch, value); } }
        public int UpSwitch { get { return upSwitch; } set { Set(ref upSwitch, value); } }
        public int PedalTPS { get { return pedalTPS; } set { Set(ref pedalTPS, value); } }
        public int ErrorCode { get { return errorCode; } set { Set(ref errorCode, value); } }

        /// <summary>
        /// CallerMemberName fills propertyName with the name of the calling property, so RPM's
        /// setter raises "RPM" without naming it.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Changing RPM from 0 to 3000 raises an event, and setting 3000 again does not. The
            // default comparer for double treats NaN as equal to NaN, so setting Battery to NaN
            // twice raises only once.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                // The null-conditional call reads the handler once. With no subscribers the value
                // is still stored and nothing is raised, and any handlers run on the thread that
                // set the property.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
