/*
 * Connects to a flight simulator through the SimConnect library, registers one flight-data
 * definition, polls it on a timer and republishes each reply as a SimDataPacket through
 * DataReceived. If setting up the connection throws, it instead runs a background loop that
 * invents plausible flight data at the same 250 ms rate. Connect first stops any running
 * simulation loop and disposes an old connection, then opens a new one. Replies reach the handlers
 * only when the caller pumps ReceiveMessage. Both paths share _isConnected and ConnectionChanged,
 * and Disconnect tears down the timer, the loop flag and the connection.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;
using Melsavio.Services;

namespace AvaloniaSimConnect.SimConnect
{
    public class SimConnectService
    {
        // SimConnect objects
        private Microsoft.FlightSimulator.SimConnect.SimConnect? _simConnect;
        /// <summary>
        /// Set true by the open handler, by every data reply and by simulated mode. Cleared by the
        /// quit handler, by Disconnect and by failures in ReceiveMessage or RequestFlightData.
        /// RequestFlightData sends nothing while this is false.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Passed to the SimConnect constructor as the user message id; 0x0402 is WM_USER (0x0400)
        /// plus 2.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402;
        /// <summary>
        /// Created in Connect and disposed in Disconnect; System.Timers.Timer raises Elapsed on a
        /// thread-pool thread, not on the UI thread.
        /// </summary>
        private System.Timers.Timer? _dataRequestTimer;
        /// <summary>
        /// Proxy task for the whole simulated loop, so awaiting it in Connect waits until the loop
        /// has actually exited.
        /// </summary>
        private System.Threading.Tasks.Task? _simulationTask;
        /// <summary>
        /// Read by SimulateDataLoop at the top of each iteration, so clearing it stops the loop
        /// within one 250 ms delay.
        /// </summary>
        private bool _shouldRun;
        /// <summary>
        /// Used only by the simulation loop to jitter values.
        /// </summary>
        private Random _random = new Random();

        // Events
        public event Action<SimDataPacket>? DataReceived;
        /// <summary>
        /// Can fire repeatedly with the same value; every real data reply raises true again.
        /// </summary>
        public event Action<bool>? ConnectionChanged;

        public SimConnectService()
        {
        }

        public async Task Connect()
        {
            // Any exception during setup, COM or otherwise, falls back to simulated mode, so
            // callers never see Connect fail.
            try
            {
                // Stop simulated data loop if running
                _shouldRun = false;
                if (_simulationTask != null)
                {
                    // _shouldRun was cleared just above, so the loop exits after its current
                    // delay; awaiting before clearing it would never complete.
                    await _simulationTask;
                    _simulationTask = null;
                }

                // Close existing connection if any
                if (_simConnect != null)
                {
                    // The old handle is released before a new client opens, so two connections
                    // from this service are never alive at once.
                    _simConnect.Dispose();
                    _simConnect = null;
                }

                // Initialize SimConnect with window handle
                _simConnect = new Microsoft.FlightSimulator.SimConnect.SimConnect("AvaloniaSimConnect", IntPtr.Zero, WM_USER_SIMCONNECT, null, 0);

                // Register client data
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                // Together with TITLE above, the order of these calls fixes the reply layout.
                // SimConnectStruct must declare a 256-character string first, then eighteen
                // doubles in exactly this order and these units, or the cast in the data handler
                // reads the wrong values.
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AIRSPEED TRUE", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AIRSPEED MACH", "mach", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AMBIENT TEMPERATURE", "celsius", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AMBIENT PRESSURE", "millibars", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TOTAL WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "FUEL TOTAL QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "FUEL FLOW GPH", "gallons per hour", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AMBIENT WIND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AMBIENT WIND DIRECTION", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);

                // Register data struct
                _simConnect.RegisterDataDefineStruct<SimConnectStruct>(DEFINITIONS.FlightData);

                // Register event handlers
                _simConnect.OnRecvOpen += new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvOpenEventHandler(SimConnect_OnRecvOpen);
                _simConnect.OnRecvQuit += new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvQuitEventHandler(SimConnect_OnRecvQuit);
                _simConnect.OnRecvException += new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvExceptionEventHandler(SimConnect_OnRecvException);
                // Receives the replies to RequestDataOnSimObjectType; the request id is checked
                // inside the handler.
                _simConnect.OnRecvSimobjectDataBytype += new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvSimobjectDataBytypeEventHandler(SimConnect_OnRecvSimobjectDataBytype);

                // Wait a second for connection to establish
                await Task.Delay(1000);

                // Start the data request timer
                _dataRequestTimer = new System.Timers.Timer(250); // Request data 4 times per second
                // Each tick calls RequestFlightData, which sends nothing until the open handler
                // has set _isConnected, so ticks during the handshake are dropped silently.
                _dataRequestTimer.Elapsed += (s, e) => RequestFlightData();
                _dataRequestTimer.Start();

                // If we get here without exceptions, SimConnect is properly initialized
            }
            catch (COMException)
            {
                // If we can't connect to MSFS, start in simulated mode
                StartSimulatedDataMode();
            }
            catch (Exception)
            {
                // For other exceptions, try simulated mode as fallback
                StartSimulatedDataMode();
            }
        }

        /// <summary>
        /// Stops the timer before disposing the connection, so no tick requests data on a disposed
        /// handle. Clearing _shouldRun ends a simulated loop, but the loop task is not awaited
        /// here. Any exception is swallowed, so a throwing step skips the false notification below.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (_dataRequestTimer != null)
                {
                    _dataRequestTimer.Stop();
                    _dataRequestTimer.Dispose();
                    _dataRequestTimer = null;
                }

                _shouldRun = false;

                if (_simConnect != null)
                {
                    _simConnect.Dispose();
                    _simConnect = null;
                }

                _isConnected = false;
                ConnectionChanged?.Invoke(false);
            }
            catch (Exception)
            {
                // Swallow exceptions during disconnect
            }
        }

        /// <summary>
        /// The handlers registered in Connect run from within this call, so DataReceived fires on
        /// the caller's thread.
        /// </summary>
        public void ReceiveMessage()
        {
            if (_simConnect != null)
            {
                try
                {
                    _simConnect.ReceiveMessage();
                }
                catch (Exception)
                {
                    // Only a true-to-false transition raises the event, so repeated failures while
                    // disconnected stay silent.
                    if (_isConnected)
                    {
                        _isConnected = false;
                        ConnectionChanged?.Invoke(false);
                    }
                }
            }
        }

        /// <summary>
        /// Asks for one reply about the user aircraft; a radius of 0 with USER limits it to that
        /// aircraft. Each timer tick makes one request, so this is polling at about 4 Hz, not a
        /// subscription.
        /// </summary>
        private void RequestFlightData()
        {
            if (_simConnect != null && _isConnected)
            {
                try
                {
                    _simConnect.RequestDataOnSimObjectType(
                        REQUESTS.FlightDataRequest,
                        DEFINITIONS.FlightData,
                        0,
                        SIMCONNECT_SIMOBJECT_TYPE.USER
                    );
                }
                catch (Exception)
                {
                    // Same transition guard as ReceiveMessage: false is reported once.
                    if (_isConnected)
                    {
                        _isConnected = false;
                        ConnectionChanged?.Invoke(false);
                    }
                }
            }
        }

        // Event handlers
        private void SimConnect_OnRecvOpen(Microsoft.FlightSimulator.SimConnect.SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            // SimConnect sends the open message once the handshake completes; from here on the
            // timer's requests are sent.
            _isConnected = true;
            ConnectionChanged?.Invoke(true);
        }

        private void SimConnect_OnRecvQuit(Microsoft.FlightSimulator.SimConnect.SimConnect sender, SIMCONNECT_RECV data)
        {
            _isConnected = false;
            ConnectionChanged?.Invoke(false);
            // Disconnect also raises ConnectionChanged(false), so subscribers see false twice on a
            // quit.
            Disconnect();
        }

        private void SimConnect_OnRecvException(Microsoft.FlightSimulator.SimConnect.SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            switch (data.dwException)
            {
                case (uint)SIMCONNECT_EXCEPTION.ERROR:
                    break;
                case (uint)SIMCONNECT_EXCEPTION.SIZE_MISMATCH:
                    break;
                case (uint)SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID:
                    break;
                case (uint)SIMCONNECT_EXCEPTION.UNOPENED:
                    break;
                case (uint)SIMCONNECT_EXCEPTION.VERSION_MISMATCH:
                    break;
            }
        }

        /// <summary>
        /// Only replies carrying FlightDataRequest are handled; dwData[0] holds the struct
        /// registered for the FlightData definition.
        /// </summary>
        private void SimConnect_OnRecvSimobjectDataBytype(Microsoft.FlightSimulator.SimConnect.SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            if (data.dwRequestID == (uint)REQUESTS.FlightDataRequest)
            {
                // A failed cast or an exception thrown by a DataReceived subscriber is swallowed
                // here, so one bad packet does not escape ReceiveMessage.
                try
                {
                    // Get flight data
                    SimConnectStruct flightData = (SimConnectStruct)data.dwData[0];
                    // Raises true on every reply, about four times a second, not only when the
                    // connection state changes.
                    _isConnected = true;
                    ConnectionChanged?.Invoke(true);

                    // Create packet from the received data
                    var packet = new SimDataPacket
                    {
                        Title = flightData.Title,
                        Latitude = flightData.Latitude,
                        Longitude = flightData.Longitude,
                        Altitude = flightData.Altitude,
                        Airspeed = flightData.Airspeed,
                        Heading = flightData.Heading,
                        VerticalSpeed = flightData.VerticalSpeed,
                        GroundSpeed = flightData.GroundSpeed,
                        TrueAirspeed = flightData.TrueAirspeed,
                        MachSpeed = flightData.MachSpeed,
                        AmbientTemperature = flightData.AmbientTemperature,
                        AmbientPressure = flightData.AmbientPressure,
                        TotalWeight = flightData.TotalWeight,
                        FuelTotalQuantity = flightData.FuelTotalQuantity,
                        FuelFlowRate = flightData.FuelFlowRate,
                        BankAngle = flightData.BankAngle,
                        PitchAngle = flightData.PitchAngle,
                        WindSpeed = flightData.WindSpeed,
                        WindDirection = flightData.WindDirection
                    };
                    
                    if (DateTime.Now.Second % 5 == 0)
                    {
                        var ms = DateTime.Now.Millisecond;
                    }
                    
                    // Send data to UI
                    DataReceived?.Invoke(packet);
                }
                catch (Exception)
                {
                    // Ignore data conversion errors
                }
            }
        }
        
        /// <summary>
        /// Reports a connection even though no simulator is attached, so the UI behaves the same in
        /// both modes. The flag is set before Task.Run, so the loop's first check already sees
        /// true.
        /// </summary>
        private void StartSimulatedDataMode()
        {
            _isConnected = true;
            ConnectionChanged?.Invoke(true);
            
            // Create a background task to generate simulated data
            _shouldRun = true;
            // Task.Run with an async delegate returns a task that completes when the loop ends,
            // not at its first await.
            _simulationTask = Task.Run(SimulateDataLoop);
        }
        
        private async Task SimulateDataLoop()
        {
            // Base position - start at LAX airport
            double lat = 33.9425;
            double lon = -118.4081;
            double alt = 5000;
            double hdg = 340;
            double spd = 180;
            double vs = 500;
            double bankAngle = 5;
            double pitchAngle = 2.5;
            
            // Each pass jitters heading, speed and vertical speed, moves the position, emits a
            // packet, then nudges the targets. Secondary values are derived from these: at 5000 ft
            // and 180 knots, Mach is 180/661.5 ≈ 0.272, temperature 15 − 10 = 5 °C ±0.5, and
            // pressure 1013.25·e^(−5000/27000) ≈ 842 mb ±1.
            while (_shouldRun)
            {
                // Add some variation to each parameter
                hdg += (_random.NextDouble() - 0.5) * 2;
                spd += (_random.NextDouble() - 0.5) * 5;
                vs += (_random.NextDouble() - 0.5) * 100;
                
                // Update position based on heading and speed (simple approximation)
                lat += Math.Cos(hdg * Math.PI / 180) * 0.0001 * spd / 100;
                // Position moves by cos and sin of the heading times 0.0001·spd/100 degrees per
                // step. At heading 0 and 180 knots, latitude grows by 0.00018° and longitude is
                // unchanged. Altitude then adds vs/240 feet, since 240 steps of 250 ms make a
                // minute: 500 fpm adds about 2.08 ft.
                lon += Math.Sin(hdg * Math.PI / 180) * 0.0001 * spd / 100;
                
                // Update altitude based on vertical speed
                alt += vs / 240; // Data updated 4 times per second, so adjust accordingly
                
                // Create sample data packet
                var packet = new SimDataPacket
                {
                    Title = "Boeing 737-800 (Simulated)",
                    Latitude = lat,
                    Longitude = lon,
                    Altitude = alt,
                    Airspeed = spd,
                    Heading = hdg,
                    VerticalSpeed = vs,
                    GroundSpeed = spd * 0.95 + (_random.NextDouble() - 0.5) * 10,
                    TrueAirspeed = spd * 1.05 + (_random.NextDouble() - 0.5) * 10,
                    MachSpeed = spd / 661.5, // Approximate conversion from knots to mach
                    AmbientTemperature = 15 - (alt / 1000 * 2) + (_random.NextDouble() - 0.5) * 1, // Lapse rate approximation
                    AmbientPressure = 1013.25 * Math.Exp(-alt / 27000) + (_random.NextDouble() - 0.5) * 2, // Barometric formula
                    TotalWeight = 70000 + (_random.NextDouble() * 1000),
                    FuelTotalQuantity = 15000 - (_random.NextDouble() * 10),
                    FuelFlowRate = 2500 + (_random.NextDouble() * 500),
                    BankAngle = bankAngle + (_random.NextDouble() - 0.5) * 5,
                    PitchAngle = pitchAngle + (_random.NextDouble() - 0.5) * 2,
                    WindSpeed = 50 + (_random.NextDouble() * 10),
                    WindDirection = 180 + (_random.NextDouble() * 80)
                };
                
                // Send data to UI
                DataReceived?.Invoke(packet);
                
                // Generate new random targets occasionally
                if (_random.NextDouble() < 0.3) // 30% chance per update
                {
                    // Heading is wrapped into 0–360 only inside this branch; the per-step jitter
                    // at the top of the loop is not wrapped.
                    hdg += (_random.NextDouble() - 0.5) * 5; // Bigger heading change
                    if (hdg < 0) hdg += 360;
                    if (hdg >= 360) hdg -= 360;
                }
                
                if (_random.NextDouble() < 0.3) // 30% chance per update
                {
                    // NextDouble() − 0.4 spans −0.4 to 0.6, so the change is −4 to +6 knots with a
                    // mean of +1. The 150–280 clamp applies only in this branch.
                    spd += (_random.NextDouble() - 0.4) * 10; // Bigger speed change, slight bias to increase
                    if (spd < 150) spd = 150; // Min speed
                    if (spd > 280) spd = 280; // Max speed
                }
                
                if (_random.NextDouble() < 0.3) // 30% chance per update
                {
                    // The change spans ±150 fpm before the ±1500 fpm clamp.
                    vs += (_random.NextDouble() - 0.5) * 300; // Bigger vertical speed change
                    if (vs < -1500) vs = -1500; // Min VS
                    if (vs > 1500) vs = 1500; // Max VS
                }
                
                // Simulate turbulence effects on bank angle
                bankAngle = bankAngle * 0.9 + (_random.NextDouble() - 0.5) * 10 * 0.1;
                // Bank decays by 0.9 per step plus up to ±0.5° of noise, so the starting 5°
                // roughly halves in seven steps (0.9^7 ≈ 0.48). Pitch tracks vertical speed: 500
                // fpm gives about 1° ±1.
                pitchAngle = vs / 500 + (_random.NextDouble() - 0.5) * 2; // Keep pitch in range with vertical speed
                
                // Reset specific values periodically to avoid drift
                if (alt < 3000) vs = 1000 + (_random.NextDouble() * 500); // Force climb at low altitude
                // These altitude guards run after the clamps and override vs for the next step.
                // Below 3000 ft the aircraft climbs at 1000–1500 fpm, about 4.2–6.25 ft per step;
                // above 12000 ft it descends at the same rates.
                if (alt > 12000) vs = -1000 - (_random.NextDouble() * 500); // Force descent at high altitude
                
                // Wait a bit before next update
                await Task.Delay(250); // 4 updates per second
            }
        }
    }
}
