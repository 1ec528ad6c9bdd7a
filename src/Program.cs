using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
namespace ConsoleSerialComms
{
    class Program
    {
        
        static SerialPort ComPort = new SerialPort();
        static string _inputData = String.Empty;
        static bool _responseReceived = false;
        static char _keyChar;
        static int _milliseconds = 2000;

        static string _portName = "COM1";
        static string _logDir = "logs";
        static string _outPutPath = Path.Combine("output", "OutPut.txt");
        static bool _loggingEnabled = false;

        static void Main(string[] args)
        {
            //wire up event handler delegate
            ComPort.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            
            //logging
            writeLog("");
            writeLog("## Application Starting ##");
            writeLog("Number of command line parameters: " + args.Length );

            // Arguments are positional: port, output file, logging flag. Any that are left out
            // keep their defaults.
            for (int i = 0; i < args.Length; i++)
            {
                if (i == 0) { _portName = args[i];}
                if (i == 1) { _outPutPath = args[i]; }
                if (i == 2) 
                { 
                    // Any third argument containing a "y" in any case turns logging on. Logging
                    // lines written before this point are only printed to the console.
                    if (args[i].ToLower().Contains("y")){ _loggingEnabled = true; } 
                }
            }

            FileInfo outputFilePath = new FileInfo(_outPutPath);
            // The output folder has to exist before the data handler opens the file for writing.
            if (!outputFilePath.Exists){System.IO.Directory.CreateDirectory(outputFilePath.Directory.FullName);}

            writeLog ("Portname: " + _portName);
            writeLog ("OutPut File: " + _outPutPath);

            initSerialPort (_portName);

            _keyChar = (char)05; //enq
            ComPort.Write(_keyChar.ToString());

            writeLog ("Sent to " + _portName + ": " + _keyChar.ToString());
    
            waitResponse ();

            // This is sent only after the first reply, or the process exits first.
            _keyChar = (char)17; //dc1     
            ComPort.Write(_keyChar.ToString());
            writeLog ("Sent to " + _portName + ": " + _keyChar.ToString());

            waitResponse ();

            writeLog ("## Application Exit ##");
            System.Environment.Exit(0);
   
        }
        
        static void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
             // A reply can come in several parts, so each part is added to what came before.
             _inputData += ComPort.ReadExisting();
            if (_inputData != String.Empty) 
            {              
                writeLog ("Response recieved: " + _inputData);

                // The reading is taken as the five characters after the first 'i'. If there is
                // no 'i', IndexOf gives -1 and the value starts at index 0. The rest of the reply
                // is awaited until five characters follow the 'i', and the reply to DC1, which
                // carries the reading, until it is longer than five characters.
                int i = _inputData.IndexOf('i');
                if ((i >= 0 && _inputData.Length < i + 6) || (_keyChar == (char)17 && _inputData.Length < 6)) { return; }

                if (_inputData.Length > 5)
                
                {
                    String value = _inputData.Substring(i+1, 5);

                    //write output to file
                    using (StreamWriter outputFile = new StreamWriter(_outPutPath, false))
                    {
                        outputFile.WriteLine(value);
                        Console.WriteLine(value);
                        outputFile.Close();
                    }
                
                }
            }
             // The reply is whole: it is cleared for the next command, and waitResponse stops waiting.
             _inputData = String.Empty;
             _responseReceived = true;
        }
        static void waitResponse()
        {
            writeLog("Waiting for response");
            int i = 0;
            //wait for response from scale if none then exit
            do {
                i++;
                // Nineteen 100 ms sleeps means roughly 1.9 seconds before giving up. A missing
                // reply ends the process with exit code 1.
                if (i == 20)
                {
                    writeLog ("No Response Detected");
                    System.Environment.Exit(1);
                }
                Thread.Sleep(100);
            
                } while (_responseReceived != true);

            // The flag is cleared so the next command waits for its own reply and not the previous
            // one.
            _responseReceived = false;
        }


        static void initSerialPort (string portname_)
        {
            try
            {
            // Set the port's settings            
            ComPort.PortName = portname_;
            ComPort.BaudRate = Convert.ToInt32("2400");
            ComPort.DataBits = Convert.ToInt16("7");
            ComPort.StopBits = StopBits.One;
            ComPort.Handshake = Handshake.XOnXOff;
            ComPort.Parity = Parity.Even;
           // Open the port
            ComPort.Open();
            }
            catch (Exception ex)
            {
                // A port that fails to open ends the process with exit code 1.
                writeLog("Error: " + ex.ToString());
                System.Environment.Exit(1);
            }
        }

        static void writeLog (string data_)
        {
           data_ = System.DateTime.Now.ToString("HH-mm-ss") + ": " + data_;
            System.Console.WriteLine (data_);

            if (_loggingEnabled)
            {
                if (!System.IO.Directory.Exists(_logDir)){System.IO.Directory.CreateDirectory(_logDir);}
                // One log file per day, named yyyyMMdd and appended to. The path is relative to
                // the working directory.
                using (StreamWriter outputFile = System.IO.File.AppendText(Path.Combine(_logDir, "log_" + System.DateTime.Now.ToString("yyyyMMdd") + ".txt")))
                {    
                    outputFile.WriteLine(data_);
                    outputFile.Close();
                }
            }
        }

        internal delegate void SerialDataReceivedEventHandlerDelegate(object sender, SerialDataReceivedEventArgs e);
        delegate void SetTextCallback(string text);
    

    }
}
