/*
 * Relays scans from a mobile client to the scan service in real time, but only while the same user
 * has a desktop connection open. Connections that arrive with the query value clientType=desktop
 * are recorded per username in a static dictionary shared by every hub instance, and disconnects
 * remove them. Each mobile method checks that dictionary, throws a HubException when no desktop is
 * connected, adds the caller's identity and then hands off to IScanService. A desktop must
 * therefore connect before mobile confirm calls succeed.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Application.Services;

namespace MedOCRBackend.Application.Hubs;

/// <summary>
/// Only authenticated callers can connect, yet the methods still check for an empty name because
/// Identity.Name can be null.
/// </summary>
[Authorize]
public class ScanHub : Hub
{
    private readonly IScanService _scanService;
    // Track Desktop Connection IDs by Username
    private static readonly ConcurrentDictionary<string, HashSet<string>> _activeDesktopUsers = new();

    public ScanHub(IScanService scanService)
    {
        _scanService = scanService;
    }

    public override async Task OnConnectedAsync()
    {
        var httpContext = Context.GetHttpContext();
        // clientType comes from the connection query string and is compared case-sensitively; any
        // other value, or none, counts as a non-desktop client.
        var clientType = httpContext?.Request.Query["clientType"].ToString();
        var username = Context.User?.Identity?.Name;

        // If this is a Desktop client, track it
        if (clientType == "desktop" && !string.IsNullOrEmpty(username))
        {
            // The first desktop connection for a username creates a new set, and later ones, such
            // as a second desktop window, add their id to the existing set.
            _activeDesktopUsers.AddOrUpdate(username, 
                new HashSet<string> { Context.ConnectionId }, 
                (key, currentSet) => { 
                    // HashSet is not thread-safe, so the set is locked on itself here and in
                    // OnDisconnectedAsync while it changes.
                    lock (currentSet) { currentSet.Add(Context.ConnectionId); }
                    return currentSet; 
                });
            
            Console.WriteLine($"💻 [ScanHub] Desktop client connected for user: {username}. ConnectionId: {Context.ConnectionId}");
        }

        await Clients.Caller.SendAsync("Connected", "SignalR Hub connected. ConnectionId: " + Context.ConnectionId);
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var username = Context.User?.Identity?.Name;
        if (!string.IsNullOrEmpty(username))
        {
            // Runs for every disconnect that has a username; a mobile connection's id was never
            // added, so Remove does nothing for it.
            if (_activeDesktopUsers.TryGetValue(username, out var connections))
            {
                lock (connections)
                {
                    connections.Remove(Context.ConnectionId);
                    // Dropping the empty entry makes the TryGetValue checks in the mobile methods
                    // fail, so mobile confirms are refused once the last desktop leaves.
                    if (connections.Count == 0)
                    {
                        _activeDesktopUsers.TryRemove(username, out _);
                    }
                }
            }
            
            Console.WriteLine($"❌ [ScanHub] Client disconnected: {username}. ConnectionId: {Context.ConnectionId}");
        }
        await base.OnDisconnectedAsync(exception);
    }

    // Mobile calls this directly to confirm and log a scan
    public async Task<ScanAlertDto> ConfirmScanFromMobile(ConfirmScanPayloadDto payload)
    {
        Console.WriteLine($"📞[ScanHub] ConfirmScanFromMobile called with payload: {payload}");

        var username = Context.User?.Identity?.Name;
        if (string.IsNullOrEmpty(username))
        {
            throw new HubException("User is not authenticated.");
        }

        // STRICT VALIDATION: Ensure the mobile user has an active Desktop connection
        if (!_activeDesktopUsers.TryGetValue(username, out var activeConnections) || activeConnections.Count == 0)
        {
            // HubException messages reach the calling client, so the mobile app can show this
            // text.
            throw new HubException($"User '{username}' is not logged in on the desktop app. Please log in with the same account on the desktop app first.");
        }

        // Add user metadata to the scan payload
        if (Context.User?.Identity?.IsAuthenticated == true)
        {
            // Only a NameIdentifier claim that parses as a Guid sets ScannedByUserId; otherwise
            // the payload keeps whatever it already held.
            var userIdStr = Context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (Guid.TryParse(userIdStr, out var userId))
            {
                payload.ScannedByUserId = userId;
            }
            payload.ScannedByUsername = username;
        }

        return await _scanService.ConfirmAndLogScanAsync(payload);
    }

    // Called by mobile to log a scan against an already selected product
    public async Task<ScanAlertDto> ConfirmResolvedScanFromMobile(ScanPayloadDto payload, string selectedProductIdStr)
    {
        Guid? selectedProductId = null;
        // An empty or malformed product id becomes null and is passed on rather than rejected.
        if (!string.IsNullOrEmpty(selectedProductIdStr) && Guid.TryParse(selectedProductIdStr, out var parsed))
        {
            selectedProductId = parsed;
        }

        Console.WriteLine($"📞 [ScanHub] ConfirmResolvedScanFromMobile called with Batch: {payload.BatchNo}, ProductId: {selectedProductId}");
        
        var username = Context.User?.Identity?.Name;
        if (string.IsNullOrEmpty(username))
        {
            throw new HubException("User is not authenticated.");
        }

        // STRICT VALIDATION: Ensure the mobile user has an active Desktop connection
        if (!_activeDesktopUsers.TryGetValue(username, out var activeConnections) || activeConnections.Count == 0)
        {
            throw new HubException($"User '{username}' is not logged in on the desktop app. Please log in with the same account on the desktop app first.");
        }

        // Unlike ConfirmScanFromMobile, this passes identity as separate arguments instead of
        // writing it into the payload.
        Guid? scannedByUserId = null;
        if (Context.User?.Identity?.IsAuthenticated == true)
        {
            var userIdStr = Context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (Guid.TryParse(userIdStr, out var userId))
            {
                scannedByUserId = userId;
            }
        }

        // Create a resolved scan log
        return await _scanService.CreateResolvedScanLogAsync(payload, selectedProductId, scannedByUserId, username);
    }

    // Update scan quantity after minicalculator
    public async Task<bool> UpdateScanQuantity(string scanIdStr, double quantity)
    {
        // A malformed scan id returns false without reaching the service.
        if (Guid.TryParse(scanIdStr, out var scanId))
        {
            return await _scanService.UpdateScanQuantityAsync(scanId, quantity);
        }
        return false;
    }
}
