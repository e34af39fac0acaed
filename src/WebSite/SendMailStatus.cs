/*
 * Records the outcome of sending an email as one integer. Negative values are local failures such
 * as socket, MX record or invalid address errors. Values 0 to 2 mark pending, sent and queued
 * states, and values from 200 up mostly reuse SMTP reply codes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace WebSite
{
    public enum SendMailStatus
    {
        ErrorInternal = -666,
        ErrorSocket = -10,
        ErrorWeb = -11,
        ErrorCancel = -20,
        ErrorInvalidEmail = -12,
        Exception = -13,
        ErrorCannotConnectToServer = -14,
        ErrorSystemMailFailedToSend = -15,
        MxRecordEmpty = -2,
        MxRecordErrorSocket = -3,
        MxRecordNoResponse = -4,
        MxRecordErrorArgument = -5,
        RejectedAsSpam = -16,
        /// <summary>
        /// ToBeSent is zero, so a default SendMailStatus means the email has not been sent yet.
        /// </summary>
        ToBeSent = 0,
        Ok = 1,
        MessageQueued = 2,
        //according to SMTP
        Sucess = 200,
        SystemStatus = 211,
        HelpMessage = 214,
        ServiceReady = 220,

        ServiceClosing = 221,
        RequestedMailActionOkayCompleted = 250,
        StartMailInput = 351,
        ServiceNotAvailable = 421,
        MailboxFull = 422,
        MailboxUnavailable = 450,
        LocalErrorInProcessing = 451,
        InsufficientSystemStorage = 452,
        /// <summary>
        /// Values 500 through 504 are SMTP syntax and command errors.
        /// </summary>
        SyntaxErrorCommandUnrecognised = 500,
        SyntaxErrorInParameters = 501,
        CommandNotImplemented = 502,
        BadSequenceOfCommands = 503,
        CommandParameterNotImplemented = 504,
        DomainDoesNotAcceptMail = 521,
        // Host that do not want to receive, rather than "user not found"
        AccessDenied = 530,
        /// <summary>
        /// Values 550 to 554 are SMTP permanent failures for the mailbox or the transaction.
        /// </summary>
        RequestedActionNotTakenMailboxUnavailable = 550,

        UserNotLocal = 551,
        RequestedMailActionAbortedExceededStorageAllocation = 552,
        RequestedActionNotTakenMailboxNameNotAllowed = 553,
        TransactionFailed = 554

    }
}
