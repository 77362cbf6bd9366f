/*
 * Reports whether a string parses as any JSON token using JToken.Parse, returning false instead of
 * throwing on failure.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace EvreNia.FluxProgramming.Tools;

public class JsonValidator
{
    public bool IsValidJson(string jsonString)
    {
        try
        {
            JToken.Parse(jsonString);
            return true;
        }
        catch (JsonReaderException)
        {
            return false;
        }
        catch (Exception)
        {
            // Exceptions other than reader errors are also reported as invalid.
            return false;
        }

    }
}
