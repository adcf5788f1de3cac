using System;
using System.Collections.Generic;

namespace Keystone.Utilities.Log
{
    public interface ILog
    {
        void Info(string format, params object[] args);

        void Warn(string format, params object[] args);

        void Error(string format, params object[] args);

        void Error(Exception exception);

        void Frame(List<byte> frame, string msg, FrameLayer frameLayer);
    }
}
