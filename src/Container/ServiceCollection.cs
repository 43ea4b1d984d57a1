/*
 * Holds service registrations in a plain list, forwarding every IList member to it, so order and
 * duplicates are kept exactly as added. ServiceProvider reads this list once in its constructor,
 * and when a service type is registered more than once, the last registration wins.
 */
using System.Collections;
using System.Collections.Generic;

namespace LorveDor.Installer.Container;

public class ServiceCollection : IServiceCollection
{
    private readonly List<ServiceDescriptor> descriptors = new();

    public int Count => descriptors.Count;
    public bool IsReadOnly => false;

    public ServiceDescriptor this[int index] { get => descriptors[index]; set => descriptors[index] = value; }

    public int IndexOf(ServiceDescriptor item) => descriptors.IndexOf(item);
    public void Insert(int index, ServiceDescriptor item) => descriptors.Insert(index, item);
    public void RemoveAt(int index) => descriptors.RemoveAt(index);
    public void Add(ServiceDescriptor item) => descriptors.Add(item);
    public void Clear() => descriptors.Clear();
    public bool Contains(ServiceDescriptor item) => descriptors.Contains(item);
    public void CopyTo(ServiceDescriptor[] array, int arrayIndex) => descriptors.CopyTo(array, arrayIndex);
    public bool Remove(ServiceDescriptor item) => descriptors.Remove(item);
    public IEnumerator<ServiceDescriptor> GetEnumerator() => descriptors.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => descriptors.GetEnumerator();
}
