using System;
using KIPCommon;
using Xunit;

namespace KIP.Tests
{
	public class RequestMessageTests
	{
		[Theory]
		[InlineData("1234", 7)]
		[InlineData("123456789012345", 70000)]
		public void PinAndPidSurviveTheWireFormat(string pin, int pid)
		{
			Service.RequestMessage rm = new Service.RequestMessage(new Service.RequestMessage(pin, pid).ToByteArray());

			Assert.Equal(pin, rm.PIN);
			Assert.Equal(pid, rm.PID);
		}

		[Fact]
		public void ConstructorRejectsMalformedMessages()
		{
			// Null gives ArgumentNullException, which is separate from the ArgumentException for a
			// bad array.
			Assert.Throws<ArgumentNullException>(() => new Service.RequestMessage(null));
			Assert.Throws<ArgumentException>(() => new Service.RequestMessage(new byte[15]));
			Assert.Throws<ArgumentException>(() => new Service.RequestMessage(new byte[21]));

			byte[] bytes = new byte[17];
			bytes[0] = 16;
			Assert.Throws<ArgumentException>(() => new Service.RequestMessage(bytes));
		}
	}
}
