/*
 * Logging contract with Info, Warn and Error levels, each taking a composite-format template and
 * its arguments.
 */
using System;

namespace Pomelo.CodeSign.Requester
{
    interface ILog : IDisposable
    {
        void Info(string template, params object[] args);
        void Warn(string template, params object[] args);
        void Error(string template, params object[] args);
    }
}
