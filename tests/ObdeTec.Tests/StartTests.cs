/*
 * Checks what the first Db.Init leaves behind: the database file, seven document types, CASH as
 * payment type 1, and no users.
 */
using ObdeTec.Core;
using Xunit;

namespace ObdeTec.Tests;

public class StartTests
{
    [Fact]
    public void FirstStartCreatesAndSeedsTheDatabase()
    {
        Assert.True(File.Exists(Db.DbPath));
        Assert.Equal(7, Db.Scalar<long>("select count(*) from DocumentType"));
        Assert.Equal("CASH", Db.Scalar<string>("select Code from PaymentType where Id=1"));
        Assert.Equal(0, TestData.UsersAtStart);
    }
}
