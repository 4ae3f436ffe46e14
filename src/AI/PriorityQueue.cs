/*
 * A binary min-heap stored in a list, used as the A* frontier. Add appends an element and swaps it
 * upward past larger parents. RemoveMin moves the last element to the root and swaps it down
 * toward the smaller child.
 */
using System;
using System.Collections.Generic;

namespace BombermanRift.AI
{
    // Implementation of a priority queue
    // http://visualstudiomagazine.com/Articles/2012/11/01/Priority-Queues-with-C.aspx?Page=2
    public class PriorityQueue<T>
    {
        /// <summary>
        /// Heap rule: each parent's priority is at most its children's, which sit at 2i+1 and 2i+2.
        /// </summary>
        private List<QueueElement<T>> data = new List<QueueElement<T>>();

        public PriorityQueue()
        {

        }

        public int Count { get { return data.Count; } }

        public void Add(T element, int priority)
        {
            var newElement = new QueueElement<T>(element, priority);
            data.Add(newElement);

            int childIndex = data.Count - 1;
            while (childIndex > 0)
            {
                int parentIndex = (childIndex - 1) / 2;
                // Equal priorities keep rising, so a new element can pass older ones of the same
                // priority.
                if (priority > data[parentIndex].Priority)
                    break;
                data[childIndex] = data[parentIndex];
                data[parentIndex] = newElement;
                childIndex = parentIndex;
            }
        }

        public T RemoveMin()
        {
            if (data.Count == 0)
                throw new EmptyQueueException();

            T min = data[0].Element;
            // After moving the last element to the root and removing it, length is the last valid
            // index. With 3 elements it ends at 1, and with 1 element at -1, which ends the loop
            // at once.
            int length = data.Count - 1;
            data[0] = data[length];
            data.RemoveAt(length);
            length--;

            int parentIndex = 0;
            while (true)
            {
                int leftIndex = parentIndex * 2 + 1;
                int rightIndex = parentIndex * 2 + 2;
                int trialIndex = parentIndex;

                // The smaller of the two children is swapped up; equal priorities stop the
                // descent.
                if (leftIndex <= length && data[leftIndex].Priority < data[trialIndex].Priority)
                    trialIndex = leftIndex;

                if (rightIndex <= length && data[rightIndex].Priority < data[trialIndex].Priority)
                    trialIndex = rightIndex;

                if (trialIndex == parentIndex)
                    break;

                var temp = data[trialIndex];
                data[trialIndex] = data[parentIndex];
                data[parentIndex] = temp;
                parentIndex = trialIndex;
            }

            return min;
        }
    }

    class QueueElement<T>
    {
        public QueueElement(T element, int priority)
        {
            Element = element;
            Priority = priority;
        }

        public T Element { private set; get; }
        public int Priority { private set; get; }
    }

    public class EmptyQueueException : Exception
    {
        public EmptyQueueException() { }
    }
}
