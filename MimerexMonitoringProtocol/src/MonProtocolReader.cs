/*
 * Reads one protocol record from a stream: a single type byte picks the record class, and that
 * class's Stream constructor reads the rest of the fields. A stream already at its end yields
 * null, so a caller can read until null. An unknown type byte throws MonProtocolException.
 */
using System.IO;

namespace Mimerex.Monitoring.Protocol
{
    public class MonProtocolReader
    {
        public static MonProtocolObject Read(Stream stream)
        {
            int readedByte = stream.ReadByte();
            // Null marks an end reached before any byte of a record was read.
            if (readedByte == -1) return null;

            MonProtocolObject retVal;
            // ReadByte gives 0 to 255 here, and the byte is cast to ProtocolObjectType, so each
            // tag must match the value SaveType wrote.
            switch ((ProtocolObjectType)(byte)readedByte)
            {
                case ProtocolObjectType.AgentStarted: retVal = new AgentStarted(stream); break;
                case ProtocolObjectType.AgentTerminated: retVal = new AgentTerminated(stream); break;
                case ProtocolObjectType.FileHeader: retVal = new FileHeader(stream); break;
                case ProtocolObjectType.ProcessStarted: retVal = new ProcessStarted(stream); break;
                case ProtocolObjectType.ProcessTerminated: retVal = new ProcessTerminated(stream); break;
                case ProtocolObjectType.UserLogin: retVal = new UserLogin(stream); break;
                case ProtocolObjectType.UserLogout: retVal = new UserLogout(stream); break;
                case ProtocolObjectType.ActiveWindow: retVal = new ActiveWindow(stream); break;
                case ProtocolObjectType.CloseConnection: retVal = new CloseConnection(stream); break;
                case ProtocolObjectType.Data: retVal = new Data(stream); break;
                case ProtocolObjectType.SendData: retVal = new SendData(stream); break;
                case ProtocolObjectType.DataCommit: retVal = new DataCommit(stream); break;
                case ProtocolObjectType.PrivateMode: retVal = new PrivateMode(stream); break;
                case ProtocolObjectType.ActiveWindowWithURL: retVal = new ActiveWindowWithURL(stream); break;
                case ProtocolObjectType.ProcessStartedAllInfo: retVal = new ProcessStartedAllInfo(stream); break;
                case ProtocolObjectType.FileHeaderEx: retVal = new FileHeaderEx(stream); break;
                case ProtocolObjectType.PrintJob: retVal = new PrintJob(stream); break;
                case ProtocolObjectType.ActiveWindowWithTZone: retVal = new ActiveWindowWithTZone(stream); break;
                case ProtocolObjectType.PrintJobWithTZone: retVal = new PrintJobWithTZone(stream); break;
                case ProtocolObjectType.PrivateModeWithTZone: retVal = new PrivateModeWithTZone(stream); break;
                case ProtocolObjectType.UserLoginWithTZone: retVal = new UserLoginWithTZone(stream); break;
                case ProtocolObjectType.FileHeader10: retVal = new FileHeader10(stream); break;
                case ProtocolObjectType.Dummy: retVal = new Dummy(stream); break;
                // After an unknown tag the stream sits just past that byte; nothing is skipped,
                // since the record's length is not known.
                default: throw new MonProtocolException("Došlo k chybě v protokolu. Neočekávaný typ.");
            }
            return retVal;
        }
    }
}
