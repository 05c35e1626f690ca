/*
 * Collects DatabaseChangeMessageHandler messages as they are published and, on the next Update,
 * republishes each as a DatabaseChangeMessage with the same fields, so those subscribers run in
 * Unity's frame loop.
 */
using Assets.SurveyViewer.Model;
using PubSub;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.SurveyViewer.Server
{
    public class WebsocketMessageHandler : MonoBehaviour
    {

        readonly private List<DatabaseChangeMessageHandler> DatabaseChangeMessageQueue = new List<DatabaseChangeMessageHandler>();


        private void Start()
        {
            Hub.Default.Subscribe<DatabaseChangeMessageHandler>(this, (msg) =>
            {
                lock (DatabaseChangeMessageQueue)
                    DatabaseChangeMessageQueue.Insert(0, msg);
            });
        }

        private void Update()
        {
            // New messages go in at index 0, so walking from the end publishes the oldest first.
            // They come in on the websocket's thread, so the queue is locked while it is read.
            lock (DatabaseChangeMessageQueue)
            for(int n = DatabaseChangeMessageQueue.Count - 1; n >= 0; n--)
            {
                Hub.Default.Publish(new DatabaseChangeMessage() { DatabaseChange = DatabaseChangeMessageQueue[n].DatabaseChange, RowDataJson = DatabaseChangeMessageQueue[n].RowDataJson});
                DatabaseChangeMessageQueue.RemoveAt(n);
            }
        }
    }

}
