/*
 * Contract for a control that reports an error code and an integer state, runs command messages,
 * and handles exceptions raised by a command.
 */
using System;
using BranoTro.ExceptionHandler;
using BranoTro.MessagingInterfaces;

namespace BrineTo.DataModel
{
    public interface IBaseInsControl
    {
        SolmetoErrorCodes ErrorCode { get; }
        int State { get; }
        bool RunActions(CommandMessage theCmd);
        void ExceptionHandler(CommandMessage theCmd, Exception ex);
    }
}
