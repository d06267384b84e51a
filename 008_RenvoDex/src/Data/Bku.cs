using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Avalonia.Controls;
using RenvoDex.Cards;

namespace RenvoDex.Data;

/// <summary>
/// Answer Message to User Client 
/// </summary>
[DataContract]
public class BkuCmd
{

    [DataMember(Name = "statusCode")]
    public int StatusCode {get;set;}

    [DataMember(Name = "sessionId")]
    public string? SessionId {get;set;}

    [DataMember(Name = "errorMsg")]
    public string ErrorMsg {get;set;} = "OK";

    [DataMember(Name = "commands")]
    public List<BaseCmd> Commands {get;set;} = new List<BaseCmd>();
}

/// <summary>
/// Basic command of a message to User Client
/// </summary>
[DataContract]
public abstract class BaseCmd
{
    [DataMember(Name = "type")]
    public int Type {get;set;}

    [DataMember(Name = "id")]
    public int Id {get;set;}

    public BaseCmd()
    {}

    public BaseCmd(BKU_CMD type, int id)
    {
        // Stored as int so the serialized "type" member carries the numeric command code.
        this.Type = (int)type;
        this.Id = id;
    }
    /// <summary>
    /// Returns false when the command fails; the implementation then sets statusCode and errorMsg
    /// on resp itself.
    /// </summary>
    public abstract System.Threading.Tasks.Task<bool> run(Smartcard sc, BkuResp resp, Window owner);

    public virtual string? redirectUrl
    {
        get { return null; }
    }
    /// <summary>
    /// BaseCmdFinal overrides this to return true.
    /// </summary>
    public virtual bool isFinalCmd
    {
        get { return false; }
    }
}

/// <summary>
/// A final command of a message to User Client, the server side job so far
/// This is to support split of Bku Commands, e.g. beginning of Triple s DA Operation with sign, SCVP and OCSP parts
/// </summary>
[DataContract]
public abstract class BaseCmdFinal : BaseCmd
{
    public BaseCmdFinal()
    {}

    public BaseCmdFinal(BKU_CMD type, int id) : 
        base(type, id)
    {}
    public override bool isFinalCmd
    {
        get { return true; }
    }
}

/// <summary>
/// Command "ActivatePIN":
/// Deblockieren einer PIN und setzen einer neuen PIN.
/// </summary>
[DataContract]
public class BkuCmdActivatePin : BaseCmd
{
    public override async System.Threading.Tasks.Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
      if (sc.activatePIN())
      {
        resp.responses.Add(new BkuRespActivatePin(0));
      }
      else
      {
        // Failure reports status code 6 with a message and returns false, without adding a
        // response.
        resp.statusCode = 6;
        resp.errorMsg = "Activate PIN failed";
        return false;
      }
      return true;
    }
}
