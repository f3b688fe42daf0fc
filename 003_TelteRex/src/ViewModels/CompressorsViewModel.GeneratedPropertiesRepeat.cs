/*
 * Holds the bindable state of the compressor view model: TCP and serial connection settings,
 * server and LED status, unit choice, Modbus error-simulation options, simulation mode selection
 * and card expansion flags. Each property wraps a private backing field. Most setters compare the
 * old and new value, raise the changing notification, store the value, call a matching
 * On...Changed hook, then raise the changed notification. The remaining setters hand the work to
 * SetProperty and call no hook. Assigning a hooked property therefore does more than store a
 * value, because the hook runs as part of the assignment.
 */
using TelteRex.Models;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;

namespace TelteRex.ViewModels;

public partial class CompressorsViewModel : ViewModelBase
{
    /// <summary>
    /// Assigning null or a different string stores it and runs OnIpAddressChanged with the new
    /// value; assigning the current value does nothing.
    /// </summary>
    public string? IpAddress
    {
        get => _ipAddress;
        [MemberNotNull(nameof(_ipAddress))]
        set
        {
            if (!EqualityComparer<string?>.Default.Equals(_ipAddress, value))
            {
                // The order is significant: the changing notification fires while the field still
                // holds the old value, and the hook runs after the store but before the changed
                // notification. Listeners to the changed notification therefore see any state the
                // hook has updated.
                OnPropertyChanging();
                _ipAddress = value;
                // The hook gets the new value, and the field already holds it, so code in the hook
                // that reads IpAddress sees the updated address.
                OnIpAddressChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// No range check is applied here, so a value such as 70000 or -1 is stored and passed to
    /// OnTcpPortChanged unchanged.
    /// </summary>
    public int TcpPort
    {
        get => _tcpPort;
        set
        {
            // Reassigning the same port, for example 502 when the field already holds 502, raises
            // no notifications and skips the hook.
            if (!EqualityComparer<int>.Default.Equals(_tcpPort, value))
            {
                OnPropertyChanging();
                _tcpPort = value;
                OnTcpPortChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// A port name such as "COM1" is stored as given. Because the comparison is case-sensitive,
    /// switching to "com1" counts as a change and runs the hook.
    /// </summary>
    public string? SerialPortName
    {
        get => _serialPortName;
        [MemberNotNull(nameof(_serialPortName))]
        set
        {
            if (!EqualityComparer<string?>.Default.Equals(_serialPortName, value))
            {
                OnPropertyChanging();
                _serialPortName = value;
                OnSerialPortNameChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// No check is made that the rate is one a serial port accepts, so 0 or a negative number
    /// reaches OnBaudRateChanged.
    /// </summary>
    public int BaudRate
    {
        get => _baudRate;
        set
        {
            if (!EqualityComparer<int>.Default.Equals(_baudRate, value))
            {
                OnPropertyChanging();
                _baudRate = value;
                OnBaudRateChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public int DataBits
    {
        get => _dataBits;
        set
        {
            if (!EqualityComparer<int>.Default.Equals(_dataBits, value))
            {
                OnPropertyChanging();
                _dataBits = value;
                OnDataBitsChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Parity comes from System.IO.Ports. The enum comparer compares the underlying values, so only
    /// a different member triggers the notifications and the hook.
    /// </summary>
    public Parity Parity
    {
        get => _parity;
        set
        {
            if (!EqualityComparer<Parity>.Default.Equals(_parity, value))
            {
                OnPropertyChanging();
                _parity = value;
                OnParityChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// StopBits follows the same compare, notify, store, hook and notify order, using the
    /// System.IO.Ports enum.
    /// </summary>
    public StopBits StopBits
    {
        get => _stopBits;
        set
        {
            if (!EqualityComparer<StopBits>.Default.Equals(_stopBits, value))
            {
                OnPropertyChanging();
                _stopBits = value;
                OnStopBitsChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Setting this to true when it is already true has no effect, so repeated start or stop
    /// requests that reassign the flag do not run OnIsServerRunningChanged again.
    /// </summary>
    public bool IsServerRunning
    {
        get => _isServerRunning;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(_isServerRunning, value))
            {
                OnPropertyChanging();
                _isServerRunning = value;
                OnIsServerRunningChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// This setter uses SetProperty, so no On...Changed hook runs when the status text changes.
    /// </summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        [MemberNotNull(nameof(_statusMessage))]
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// This flag uses SetProperty with no hook, so setting it only updates the field and whatever
    /// SetProperty notifies.
    /// </summary>
    public bool IsLedOn
    {
        get => _isLedOn;
        set => SetProperty(ref _isLedOn, value);
    }

    /// <summary>
    /// Toggling the unit flag runs OnIsApplicationMetricUnitChanged between the store and the
    /// changed notification, so the hook can act on the new unit before bindings re-read the flag.
    /// </summary>
    public bool IsApplicationMetricUnit
    {
        get => _isApplicationMetricUnit;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(_isApplicationMetricUnit, value))
            {
                OnPropertyChanging();
                _isApplicationMetricUnit = value;
                OnIsApplicationMetricUnitChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The warning flag and its message below are separate properties with no hook. Each must be
    /// set on its own, and setting one does not change the other.
    /// </summary>
    public bool HasIpAddressWarning
    {
        get => _hasIpAddressWarning;
        set => SetProperty(ref _hasIpAddressWarning, value);
    }

    public string? IpAddressWarningMessage
    {
        get => _ipAddressWarningMessage;
        [MemberNotNull(nameof(_ipAddressWarningMessage))]
        set => SetProperty(ref _ipAddressWarningMessage, value);
    }

    /// <summary>
    /// Opening or closing the panel runs OnIsErrorSimulationPanelOpenChanged only when the open
    /// state actually flips.
    /// </summary>
    public bool IsErrorSimulationPanelOpen
    {
        get => _isErrorSimulationPanelOpen;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(_isErrorSimulationPanelOpen, value))
            {
                OnPropertyChanging();
                _isErrorSimulationPanelOpen = value;
                OnIsErrorSimulationPanelOpenChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// OnIsErrorSimulationEnabledChanged runs only on a real change, so reassigning the same value
    /// does not repeat it.
    /// </summary>
    public bool IsErrorSimulationEnabled
    {
      get => _isErrorSimulationEnabled;
      set
      {
          if (!EqualityComparer<bool>.Default.Equals(_isErrorSimulationEnabled, value))
          {
              OnPropertyChanging();
              _isErrorSimulationEnabled = value;
              OnIsErrorSimulationEnabledChanged(value);
              OnPropertyChanged();
          }
      }
    }

    /// <summary>
    /// The exception, scope, trigger and action selections each have their own hook. Changing any
    /// one runs only that selection's hook.
    /// </summary>
    public ModbusErrorSimulationExceptionOption SelectedErrorSimulationException
    {
        get => _selectedErrorSimulationException;
        set
        {
            if (!EqualityComparer<ModbusErrorSimulationExceptionOption>.Default.Equals(_selectedErrorSimulationException, value))
            {
                OnPropertyChanging();
                _selectedErrorSimulationException = value;
                OnSelectedErrorSimulationExceptionChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public ModbusErrorSimulationScopeOption SelectedErrorSimulationScope
    {
        get => _selectedErrorSimulationScope;
        set
        {
            if (!EqualityComparer<ModbusErrorSimulationScopeOption>.Default.Equals(_selectedErrorSimulationScope, value))
            {
                OnPropertyChanging();
                _selectedErrorSimulationScope = value;
                OnSelectedErrorSimulationScopeChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public ModbusErrorSimulationTriggerOption SelectedErrorSimulationTrigger
    {
        get => _selectedErrorSimulationTrigger;
        set
        {
            if (!EqualityComparer<ModbusErrorSimulationTriggerOption>.Default.Equals(_selectedErrorSimulationTrigger, value))
            {
                OnPropertyChanging();
                _selectedErrorSimulationTrigger = value;
                OnSelectedErrorSimulationTriggerChanged(value);
                OnPropertyChanged();
            }
        }
    }

    public ModbusErrorSimulationActionOption SelectedErrorSimulationAction
    {
        get => _selectedErrorSimulationAction;
        set
        {
            if (!EqualityComparer<ModbusErrorSimulationActionOption>.Default.Equals(_selectedErrorSimulationAction, value))
            {
                OnPropertyChanging();
                _selectedErrorSimulationAction = value;
                OnSelectedErrorSimulationActionChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// No range check is applied, so zero or a negative count is stored and handed to
    /// OnErrorSimulationRequestCountChanged as is.
    /// </summary>
    public int ErrorSimulationRequestCount
    {
      get => _errorSimulationRequestCount;
      set
      {
          if (!EqualityComparer<int>.Default.Equals(_errorSimulationRequestCount, value))
          {
              OnPropertyChanging();
              _errorSimulationRequestCount = value;
              OnErrorSimulationRequestCountChanged(value);
              OnPropertyChanged();
          }
      }
    }

    /// <summary>
    /// The delay is in milliseconds and is not validated here. A value of 0 or -100 is stored and
    /// passed to the hook unchanged.
    /// </summary>
    public int ErrorSimulationDelayMilliseconds
    {
      get => _errorSimulationDelayMilliseconds;
      set
      {
          if (!EqualityComparer<int>.Default.Equals(_errorSimulationDelayMilliseconds, value))
          {
              OnPropertyChanging();
              _errorSimulationDelayMilliseconds = value;
              OnErrorSimulationDelayMillisecondsChanged(value);
              OnPropertyChanged();
          }
      }
    }

    /// <summary>
    /// The unit id is kept as text and is not parsed here, so input such as "abc" is stored and
    /// passed to OnErrorSimulationUnitIdChanged unchanged.
    /// </summary>
    public string? ErrorSimulationUnitId
    {
        get => _errorSimulationUnitId;
        [MemberNotNull(nameof(_errorSimulationUnitId))]
        set
        {
            if (!EqualityComparer<string?>.Default.Equals(_errorSimulationUnitId, value))
            {
                OnPropertyChanging();
                _errorSimulationUnitId = value;
                OnErrorSimulationUnitIdChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The start address is stored as text, like the unit id, and this setter does no numeric
    /// conversion.
    /// </summary>
    public string? ErrorSimulationAddressStart
    {
        get => _errorSimulationAddressStart;
        [MemberNotNull(nameof(_errorSimulationAddressStart))]
        set
        {
            if (!EqualityComparer<string?>.Default.Equals(_errorSimulationAddressStart, value))
            {
                OnPropertyChanging();
                _errorSimulationAddressStart = value;
                OnErrorSimulationAddressStartChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// This setter does not compare the end address with the start address. An end below the start
    /// is stored, and its hook still runs.
    /// </summary>
    public string? ErrorSimulationAddressEnd
    {
        get => _errorSimulationAddressEnd;
        [MemberNotNull(nameof(_errorSimulationAddressEnd))]
        set
        {
            if (!EqualityComparer<string?>.Default.Equals(_errorSimulationAddressEnd, value))
            {
                OnPropertyChanging();
                _errorSimulationAddressEnd = value;
                OnErrorSimulationAddressEndChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The status text uses SetProperty, so it updates without any hook.
    /// </summary>
    public string? ErrorSimulationStatus
    {
        get => _errorSimulationStatus;
        [MemberNotNull(nameof(_errorSimulationStatus))]
        set => SetProperty(ref _errorSimulationStatus, value);
    }

    /// <summary>
    /// OnStateBasedSimulationEnabledChanged runs only when the flag actually changes value.
    /// </summary>
    public bool StateBasedSimulationEnabled
    {
      get => _stateBasedSimulationEnabled;
      set
      {
          if (!EqualityComparer<bool>.Default.Equals(_stateBasedSimulationEnabled, value))
          {
              OnPropertyChanging();
              _stateBasedSimulationEnabled = value;
              OnStateBasedSimulationEnabledChanged(value);
              OnPropertyChanged();
          }
      }
    }

    /// <summary>
    /// This property shares its type with SelectedSimulationModeType but uses SetProperty.
    /// Assigning it runs no hook, and it is not tied to the selected mode by anything in this
    /// setter.
    /// </summary>
    public SimulationModeType ActiveSimulationMode
    {
      get => _activeSimulationMode;
      set => SetProperty(ref _activeSimulationMode, value);
    }

    /// <summary>
    /// The mode is kept both as this string and as SelectedSimulationModeType. Each setter runs
    /// only its own hook and does not update the other property.
    /// </summary>
    public string? SelectedSimulationMode
    {
        get => _selectedSimulationMode;
        [MemberNotNull(nameof(_selectedSimulationMode))]
        set
        {
            if (!EqualityComparer<string?>.Default.Equals(_selectedSimulationMode, value))
            {
                OnPropertyChanging();
                _selectedSimulationMode = value;
                OnSelectedSimulationModeChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Assigning a different mode type runs OnSelectedSimulationModeTypeChanged. Reassigning the
    /// current type does nothing.
    /// </summary>
    public SimulationModeType SelectedSimulationModeType
    {
        get => _selectedSimulationModeType;
        set
        {
            if (!EqualityComparer<SimulationModeType>.Default.Equals(_selectedSimulationModeType, value))
            {
                OnPropertyChanging();
                _selectedSimulationModeType = value;
                OnSelectedSimulationModeTypeChanged(value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The three expansion flags below use SetProperty and have no hooks, so expanding or
    /// collapsing a card only changes its own flag.
    /// </summary>
    public bool IsTrainingCardExpanded
    {
        get => _isTrainingCardExpanded;
        set => SetProperty(ref _isTrainingCardExpanded, value);
    }

    public bool IsSimulationCardExpanded
    {
        get => _isSimulationCardExpanded;
        set => SetProperty(ref _isSimulationCardExpanded, value);
    }

    public bool IsConnectionSettingsExpanded
    {
        get => _isConnectionSettingsExpanded;
        set => SetProperty(ref _isConnectionSettingsExpanded, value);
    }

    /// <summary>
    /// Changing the training type runs OnSelectedTrainingTypeChanged with the new string. The
    /// string comparison is case-sensitive, so changing only the letter case counts as a new value.
    /// </summary>
    public string? SelectedTrainingType
    {
        get => _selectedTrainingType;
        [MemberNotNull(nameof(_selectedTrainingType))]
        set
        {
            if (!EqualityComparer<string?>.Default.Equals(_selectedTrainingType, value))
            {
                OnPropertyChanging();
                _selectedTrainingType = value;
                OnSelectedTrainingTypeChanged(value);
                OnPropertyChanged();
            }
        }
    }

}
