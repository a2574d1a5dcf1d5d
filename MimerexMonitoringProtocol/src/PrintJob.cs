using System;
using System.IO;

namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// Layout after the type byte: five strings, then Pages (4 bytes), Submitted (8 bytes of ticks)
    /// and ColorPrint (1 byte). The stream constructor must read in the order SaveFields writes.
    /// </summary>
    [Serializable]
    public class PrintJob : MonProtocolObject
    {
        public enum ColorType : byte
        {
            BlackWhite = 0,
            Color = 1,
            Unknown = 2
        }

        public string User;
        public string Name;
        public string Printer;
        public string PrinterModel;
        public string PaperType;
        public int Pages;
        public DateTime Submitted;
        public ColorType ColorPrint = ColorType.Unknown;

        public PrintJob() { }

        public PrintJob(Stream stream)
        {
            User = LoadString(stream);
            Name = LoadString(stream);
            Printer = LoadString(stream);
            PrinterModel = LoadString(stream);
            PaperType = LoadString(stream);
            Pages = LoadInt32(stream);
            Submitted = LoadDateTime(stream);
            // The cast is unchecked, so bytes above 2 load as undefined ColorType values without
            // error.
            ColorPrint = (ColorType)LoadByte(stream);
        }

        public override void Save(Stream stream)
        {
            SaveType(stream, GetProtocolObjectType());
            SaveFields(stream);
        }

        /// <summary>
        /// Virtual so that subclasses append their fields after these, while Save writes the type
        /// byte only once.
        /// </summary>
        protected virtual void SaveFields(Stream stream)
        {
            SaveString(stream, User);
            SaveString(stream, Name);
            SaveString(stream, Printer);
            SaveString(stream, PrinterModel);
            SaveString(stream, PaperType);
            SaveInt32(stream, Pages);
            SaveDateTime(stream, Submitted);
            SaveByte(stream, (byte)ColorPrint);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.PrintJob;
        }
    }

    [Serializable]
    public class PrintJobWithTZone : PrintJob
    {
        public float TimeZoneOffset;

        public PrintJobWithTZone() { }

        public PrintJobWithTZone(Stream stream) : base(stream)
        {
            TimeZoneOffset = LoadFloat(stream);
        }

        protected override void SaveFields(Stream stream)
        {
            base.SaveFields(stream);
            SaveFloat(stream, TimeZoneOffset);
        }

        public override ProtocolObjectType GetProtocolObjectType()
        {
            return ProtocolObjectType.PrintJobWithTZone;
        }
    }
}
