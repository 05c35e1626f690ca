/*
 * Plain settings record for the server API. It holds a Version number and a set of named addresses
 * and identifiers. Each stays null, and Version stays 0, until something assigns it, and nothing
 * checks the values.
 */
using UnityEngine;

public class ApiSettings
{
	public int Version = 0;
	public string SecretsManager = null;
	public string UserPoolId = null;
	public string UserPoolClientId = null;
    public string AwsRegion = null;
    public string AssetBundleBucket = null;
	public string DBInstanceAddress = null;
	public string UserPoolArn = null;
	public string Name = null;

    public string AssetBuildQueueUrl = null;
    public string AssetBuildQueueBucket = null;
    public string ModelBucket = null;

    public string WebSocketUrl = null;
    public string WebSocketDynamoTable = null;
}
