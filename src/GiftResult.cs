/*
 * Plain data holder: a result string and two lists of strings.
 */
using System.Collections.Generic;


public class giftResult
{
        
    public string result;
    public List<string> unitAddFail;
    public List<string> otherRes;
}
