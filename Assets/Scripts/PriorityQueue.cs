/*
 * Queue that dequeues the lowest priority number first. Enqueue re-sorts the whole list so index
 * zero always holds the minimum, and Dequeue throws on an empty queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PriorityQueue<T>
{
    private List<(T Item, int Priority)> elements = new List<(T, int)>();

    public int Count => elements.Count;

    public void Enqueue(T item, int priority)
    {
        elements.Add((item, priority));
        // List.Sort is unstable, so items with equal priority may leave in any order.
        elements.Sort((a, b) => a.Priority.CompareTo(b.Priority));
    }

    public T Dequeue()
    {
        var bestItem = elements[0].Item;
        elements.RemoveAt(0);
        return bestItem;
    }

    public bool Contains(T item)
    {
        return elements.Any(e => EqualityComparer<T>.Default.Equals(e.Item, item));
    }
}
