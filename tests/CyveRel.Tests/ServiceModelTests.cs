/*
 * Points ServiceHelper at an HTTPS address on a free loopback port where nothing listens, then
 * checks both ways of failing. Execute with retryCount 1 returns false, while the plain Execute
 * lets a CommunicationException escape.
 */
using System.ServiceModel;

namespace CyveRel.Tests;

public class ServiceModelTests
{
    [ServiceContract]
    public interface IEcho
    {
        [OperationContract]
        string Echo(string text);
    }

    [Fact]
    public void ServiceHelperFailsCleanlyAgainstAClosedPort()
    {
        ServiceHelper<IEcho>.Initialize(HttpBinding.Default, $"https://127.0.0.1:{NetTests.FreePort()}/Echo");

        Assert.False(ServiceHelper<IEcho>.Execute(channel => { channel.Echo("hi"); }, retryCount: 1));
        Assert.ThrowsAny<CommunicationException>(() => ServiceHelper<IEcho>.Execute(channel => channel.Echo("hi")));
    }
}
