// Stand-in for the channel to the card reader (a serial port on the real device): the project's
// own Sender and Listener, whose TrySend hands each request frame to a StandInCardReader and
// whose listener gets the reader's reply through EnqueueData.
using System.Collections.Generic;
using FENLAVIA.Hardware.SDK.Core.DataInteraction;
using FENLAVIA.Hardware.SDK.Devices.CardReader.Models;

namespace Stubs
{
    public class StandInReaderListener : Listener<CardReaderResponseMessage>
    {
        public StandInReaderListener(int timeOut) : base(timeOut)
        {
        }

        public override void CreateListener()
        {
        }

        public override void DisposeListener()
        {
            ResetQueue();
        }
    }

    public class StandInReaderSender : Sender<CardReaderResponseMessage, StandInReaderListener>
    {
        private bool _open;

        public StandInCardReader Reader { get; }

        public StandInReaderSender(StandInCardReader reader, int timeOut = 1000) : base(timeOut)
        {
            Reader = reader;
        }

        public override bool Connected => _open;

        public override bool Disconnect()
        {
            _open = false;
            return base.Disconnect();
        }

        protected override IListener<CardReaderResponseMessage> CreateListenerInstance()
        {
            return new StandInReaderListener(senderTimeOut);
        }

        protected override void TryConnect()
        {
            _open = true;
        }

        protected override bool TrySend(List<byte> data)
        {
            if (!_open || !base.TrySend(data))
            {
                return false;
            }
            var reply = Reader.Answer(data);
            if (reply != null)
            {
                ((StandInReaderListener)Listener).EnqueueData(reply);
            }
            return true;
        }
    }
}
