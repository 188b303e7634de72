/*
 * Declares a WCF service contract for fetching the computers available to an access token,
 * registering this computer with its adapters and encryption settings, and unregistering a
 * connection.
 */
using System;
using System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using CyveRel.Interfaces;

namespace CyveRel.Streamer;

[ServiceContract]
public interface IComputerRegistry {
    /// <summary>
    /// With AsyncPattern set, the Begin/End pair forms the single operation GetComputers2, so the
    /// End method carries no OperationContract of its own.
    /// </summary>
    [OperationContract(AsyncPattern = true)]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicMethods, typeof(IComputerRegistry))]
    IAsyncResult BeginGetComputers2(PlatformAccessToken accessToken, AsyncCallback callback, object state);
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicMethods, typeof(IComputerRegistry))]
    Computer[] EndGetComputers2(IAsyncResult result);

    [OperationContract]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicMethods, typeof(IComputerRegistry))]
    RegistrationToken RegisterComputer5(PlatformAccessToken[] accessTokens, string id, string name, string description, OS os, System.Version version,
        NetworkAdapter[] privateAdapters, bool allowRemoteConnections, bool encryptLocalTraffic, bool encryptRemoteTraffic);

    /// <summary>
    /// One-way: the call returns without waiting for a reply, so service-side failures are not
    /// reported back.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicMethods, typeof(IComputerRegistry))]
    void UnregisterComputer3(byte[] connectionID);
}
