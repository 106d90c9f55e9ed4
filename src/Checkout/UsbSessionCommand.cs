/*
 * Positional record holding one queued USB session command: ids, Uid, Channel, Request, Command,
 * State, Error, Phase and RemainingMs.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using System.Net.Http.Json;
using System.Text.Json;
using RalvaTec.Local.Storage;
using RalvaTec.Contracts;
namespace RalvaTec.Local.Checkout;
public sealed record UsbSessionCommand(Guid QueueId,Guid ControllerId,string Uid,int Channel,long Request,string Command,string State,string Error,string Phase,long RemainingMs);
