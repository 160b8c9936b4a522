/*
 * Runs a graph of nodes whose inputs can be fed by other nodes' outputs, and offers helpers to
 * build the config, edit nodes and check a proposed connection. createConfig and createEngine
 * build the config and engine that every other method reads. executeNode resolves a node by first
 * executing each source node it is connected to, merging those outputs into its own input data,
 * and then passing them to the node type's resolver or to the engine's default resolver.
 * resolveRootNode starts this process from the nodes flagged Root. resolvePort picks a port
 * resolver, and updateNodeInput and updateNodeConnections return a new node map with one port
 * changed. The class holds no fields, and each step is logged to standard output through
 * printfn-style calls.
 */
using Microsoft.FSharp.Core;
using System;
using System.IO;
using MapModule = Microsoft.FSharp.Collections.MapModule;
using ArrayModule = Microsoft.FSharp.Collections.ArrayModule;
using Microsoft.FSharp.Collections;
using SeqModule = Microsoft.FSharp.Collections.SeqModule;

namespace Talvadex.Core
{
    /// <summary>
    /// Stateless entry points. Every method takes the engine and, where needed, the node map as
    /// arguments, so callers must pass the map returned by the update methods back in to see their
    /// changes.
    /// </summary>
    public static class TalvadexEngine
    {
        /// <summary>
        /// A config with the node types keyed by Id, the port types by Name and the controls by
        /// Id; it has no context, an empty cache and circular behavior off.
        /// </summary>
        public static TalvadexConfig createConfig(NodeType[] nodeTypes, PortType[] portTypes, Control[] controls)
        {
            // Map.ofArray keeps the last item when two items share a key. A duplicate Id or Name
            // therefore replaces the earlier entry without any error.
            return new TalvadexConfig(
              MapModule.OfArray(ArrayModule.Map(FuncConvert.FromFunc<NodeType, Tuple<string, NodeType>>(nt => Tuple.Create(nt.Id, nt)), nodeTypes)),
              MapModule.OfArray(ArrayModule.Map(FuncConvert.FromFunc<PortType, Tuple<string, PortType>>(p => Tuple.Create(p.Name, p)), portTypes)),
              MapModule.OfArray(ArrayModule.Map(FuncConvert.FromFunc<Control, Tuple<string, Control>>(c => Tuple.Create(c.Id, c)), controls)),
              null,
              MapModule.Empty<string, object>(),
              false);
        }

        /// <summary>
        /// portResolver is called with a port type, input data and context. nodeResolver is called
        /// with a node, its merged input data, its node type and the context, and returns the
        /// node's outputs keyed by port name. They are the fallbacks used by resolvePort and
        /// executeNode when a type has no Resolver of its own.
        /// </summary>
        public static TalvadexRootEngine createEngine(
          TalvadexConfig config,
          FSharpFunc<TalvadexPortType, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<object, object>>> portResolver,
          FSharpFunc<TalvadexNode, FSharpFunc<FSharpMap<string, ControlValue>, FSharpFunc<NodeType, FSharpFunc<object, FSharpMap<string, object>>>>> nodeResolver)
        {
            // Only bundles the three values. No resolver is called and the config is not checked
            // here.
            return new TalvadexRootEngine(config, portResolver, nodeResolver);
        }

        /// <summary>
        /// Returns the map of output port name to value that the chosen resolver produces. Sources
        /// are executed recursively, once per connection with nothing cached, so a source that
        /// feeds two connections runs twice. The connections reachable from the node must form no
        /// cycle, or the recursion never ends.
        /// </summary>
        public static FSharpMap<string, object> executeNode(
          TalvadexRootEngine engine, 
          TalvadexNode node, 
          FSharpMap<string, TalvadexNode> nodes, 
          object context)
        {
            // Log the node being executed
            ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, Unit>>(
              new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Executing node: %s")).Invoke(node.Id);

            // Log the inputData
            ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<FSharpMap<string, ControlValue>, Unit>>(
              new PrintfFormat<FSharpFunc<FSharpMap<string, ControlValue>, Unit>, TextWriter, Unit, Unit, FSharpMap<string, ControlValue>>("Node input data: %A")).Invoke(node.InputData);

            // Log connections
            ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<FSharpMap<string, TalvadexConnection[]>, Unit>>(
              new PrintfFormat<FSharpFunc<FSharpMap<string, TalvadexConnection[]>, Unit>, TextWriter, Unit, Unit, FSharpMap<string, TalvadexConnection[]>>("Node connections: %A")).Invoke(node.Connections);

            // Process inputs
            var inputData = ArrayModule.Fold(
              FuncConvert.FromFunc<FSharpMap<string, ControlValue>, Tuple<string, ControlValue>, FSharpMap<string, ControlValue>>((acc, tupledArg) =>
              {
                  // The fold starts from node.InputData, so a port's stored value comes first in
                  // any merged array. Connection values then arrive ordered by the port-name keys
                  // of node.Connections, and within one port in array order.
                  var key = tupledArg.Item1;
                  var value = tupledArg.Item2;
                  // Merge rule when the port already has a value. Example: stored NumberValue 1,
                  // then connections yield NumberValue 2 and NumberValue 3. The first gives
                  // ObjectValue [1, 2] and the second appends, giving [1, 2, 3].
                  var existingValueOrNone = MapModule.TryFind(key, acc);
                  // A port with no value yet skips the switch and takes the incoming value as is
                  // at the final Add.
                  if (existingValueOrNone != null)
                  {
                      var existingValue = existingValueOrNone.Value;
                      // Only NumberValue and ObjectValue are merged. Any other existing tag falls
                      // out of the switch and is replaced by the incoming value.
                      switch (existingValue.Tag)
                      {
                          case ControlValue.Tags.NumberValue:
                              {
                                  var existingNumber = ((ControlValue.NumberValue)existingValue).Item;
                                  if (value.IsNumberValue)
                                  {
                                      var number = ((ControlValue.NumberValue)value).Item;
                                      // Two numbers on one port become a two-element object array.
                                      // Later values are appended to it through the ObjectValue
                                      // case.
                                      return MapModule.Add(key, ControlValue.NewObjectValue(new object[2] { existingNumber, number }), acc);
                                  }
                                  // An existing number meets a value that is not a number: the
                                  // incoming value is dropped and the stored number kept.
                                  return acc;
                              }
                          case ControlValue.Tags.ObjectValue:
                              {
                                  var objectValue = ((ControlValue.ObjectValue)existingValue).Item;
                                  // Only an ObjectValue that wraps an object[] is treated as a
                                  // list that can grow.
                                  if (objectValue is object[] existingArray)
                                  {
                                      if (value.IsNumberValue)
                                      {
                                          var number = ((ControlValue.NumberValue)value).Item;
                                          // A number is boxed into the array as a single new
                                          // element.
                                          return MapModule.Add(key,
                                            ControlValue.NewObjectValue(ArrayModule.Append<object>(
                                              existingArray,
                                              new object[1] { number })), acc);
                                      }
                                      else if (value.IsObjectValue)
                                      {
                                          var obj = ((ControlValue.ObjectValue)value).Item;
                                          // An incoming object is appended as one element, even
                                          // when it is itself an array, so arrays nest rather than
                                          // flatten.
                                          return MapModule.Add(key,
                                            ControlValue.NewObjectValue(ArrayModule.Append<object>(
                                              existingArray,
                                              new object[1] { obj })), acc);
                                      }
                                      // An incoming value of any other tag leaves the array
                                      // unchanged.
                                      return acc;
                                  }
                                  // An ObjectValue that does not hold an object[] leaves the
                                  // switch, and the incoming value then replaces it.
                                  break;
                              }
                      }
                  }
                  // Reached for a new key, for a non-array ObjectValue, or for another tag.
                  // Map.add overwrites any existing entry.
                  return MapModule.Add<string, ControlValue>(key, value, acc);
              }),
              node.InputData,
              // Collect values from connected source nodes
              ArrayModule.Choose(
                FuncConvert.FromFunc<FSharpOption<Tuple<string, ControlValue>>, FSharpOption<Tuple<string, ControlValue>>>(Operators.Identity),
                ArrayModule.Collect(FuncConvert.FromFunc<Tuple<string, TalvadexConnection[]>, FSharpOption<Tuple<string, ControlValue>>[]>(tupledArg =>
                {
                    // key is this node's input port. Each connection on that port yields at most
                    // one value for it.
                    var key = tupledArg.Item1;
                    var connectionList = tupledArg.Item2;
                    return ArrayModule.Map(FuncConvert.FromFunc<TalvadexConnection, FSharpOption<Tuple<string, ControlValue>>>(conn =>
                      {
                          // Look up the source node
                          var sourceNodeOpt = MapModule.TryFind<string, TalvadexNode>(conn.NodeId, nodes);
                          // A connection whose NodeId is not in nodes yields None, and the Choose
                          // with identity drops it without any error.
                          if (sourceNodeOpt != null)
                          {
                              // Log the connection
                              FSharpFunc<string, string>.InvokeFast(
                                ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, FSharpFunc<string, Unit>>>(
                                  new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string, string>>("Processing connection from %s to %s")),
                                conn.NodeId, node.Id);

                              // The source's type must be registered. A missing type raises an
                              // exception before the source is executed.
                              var sourceNode = sourceNodeOpt.Value;
                              // Make sure the source node type is known
                              var sourceNodeTypeOpt = SeqModule.TryFind(
                                FuncConvert.FromFunc<NodeType, bool>(nt => nt.Type.Equals(sourceNode.Type, LanguagePrimitives.GenericEqualityComparer)),
                                MapModule.Values(engine.Config.NodeTypes));
                              NodeType sourceNodeType = sourceNodeTypeOpt != null
                                ? sourceNodeTypeOpt.Value
                                : ExtraTopLevelOperators.PrintFormatToStringThenFail<FSharpFunc<TalvadexNodeType, NodeType>, NodeType>(
                                    new PrintfFormat<FSharpFunc<TalvadexNodeType, NodeType>, Unit, string, NodeType, TalvadexNodeType>("Source node type %A not found")).Invoke(sourceNode.Type);

                              // Recursive call. Its result is keyed by output port name, and
                              // conn.PortName picks the one value this connection carries.
                              var sourceValue = executeNode(engine, sourceNode, nodes, context);
                              // Log result
                              ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<FSharpMap<string, object>, Unit>>(
                                new PrintfFormat<FSharpFunc<FSharpMap<string, object>, Unit>, TextWriter, Unit, Unit, FSharpMap<string, object>>("Connection result: %A")).Invoke(sourceValue);
                              // When the source produces no output under conn.PortName, the
                              // connection yields None and contributes nothing.
                              var targetValueOpt = MapModule.TryFind(conn.PortName, sourceValue);
                              if (targetValueOpt != null)
                              {
                                  var targetValue = targetValueOpt.Value;
                                  // A ControlValue keeps its own tag, and that tag decides which
                                  // branch of the merge fold above applies.
                                  if (targetValue is ControlValue cv)
                                      return FSharpOption<Tuple<string, ControlValue>>.Some(new Tuple<string, ControlValue>(key, cv));
                                  return FSharpOption<Tuple<string, ControlValue>>.Some(new Tuple<string, ControlValue>(key, ControlValue.NewObjectValue(targetValue)));
                              }
                          }
                          // null is the F# None here and is removed by the Choose above.
                          return null;
                      }),
                      connectionList);
                }), ArrayModule.OfSeq(MapModule.ToSeq(node.Connections)))));

            // Log final input data
            FSharpFunc<string, FSharpMap<string, ControlValue>>.InvokeFast(
              ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, FSharpFunc<FSharpMap<string, ControlValue>, Unit>>>(
                new PrintfFormat<FSharpFunc<string, FSharpFunc<FSharpMap<string, ControlValue>, Unit>>, TextWriter, Unit, Unit, Tuple<string, FSharpMap<string, ControlValue>>>("Final input data for %s: %A")),
              node.Id, inputData);

            // Find the node type
            var nodeTypeOpt = SeqModule.TryFind(
              FuncConvert.FromFunc<NodeType, bool>(nt => nt.Type.Equals(node.Type, LanguagePrimitives.GenericEqualityComparer)),
              MapModule.Values(engine.Config.NodeTypes));
            // The type is found by scanning the registered types for a matching Type field, not by
            // the Id key, so the first match in Id order wins. This lookup happens after every
            // source has run, so an unknown type fails only after that work.
            NodeType nodeType = nodeTypeOpt != null
              ? nodeTypeOpt.Value
              : ExtraTopLevelOperators.PrintFormatToStringThenFail<FSharpFunc<TalvadexNodeType, NodeType>, NodeType>(
                  new PrintfFormat<FSharpFunc<TalvadexNodeType, NodeType>, Unit, string, NodeType, TalvadexNodeType>("Node type %A not found")).Invoke(node.Type);

            // Execute the node using the correct resolver
            if (nodeType.Resolver != null)
            {
                // Log custom resolver
                ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, Unit>>(
                  new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Using node resolver for %s")).Invoke(node.Id);

                // A type-specific resolver overrides the engine default. It receives the merged
                // inputs, and its map is returned unchanged.
                var nodeResult = FSharpFunc<TalvadexNode, FSharpMap<string, ControlValue>>.InvokeFast(nodeType.Resolver.Value, node, inputData, nodeType, context);
                // Log node result
                FSharpFunc<string, FSharpMap<string, object>>.InvokeFast(
                  ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, FSharpFunc<FSharpMap<string, object>, Unit>>>(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<FSharpMap<string, object>, Unit>>, TextWriter, Unit, Unit, Tuple<string, FSharpMap<string, object>>>("Node %s result: %A")),
                  node.Id, nodeResult);
                // This map is what a caller's conn.PortName lookup reads from.
                return nodeResult;
            }
            else
            {
                // Log default resolver
                ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, Unit>>(
                  new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Using default resolver for %s")).Invoke(node.Id);

                // Without a type resolver, the engine's nodeResolver from createEngine produces
                // the outputs.
                var defaultResult = FSharpFunc<TalvadexNode, FSharpMap<string, ControlValue>>.InvokeFast<NodeType, object, FSharpMap<string, object>>(engine.NodeResolver, node, inputData, nodeType, context);
                // Log default result
                FSharpFunc<string, FSharpMap<string, object>>.InvokeFast(
                  ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, FSharpFunc<FSharpMap<string, object>, Unit>>>(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<FSharpMap<string, object>, Unit>>, TextWriter, Unit, Unit, Tuple<string, FSharpMap<string, object>>>("Node %s result: %A")),
                  node.Id, defaultResult);
                // Returned as is, like the custom resolver's result.
                return defaultResult;
            }
        }
        /// <summary>
        /// Executes every node whose Root is Some true; None and Some false are skipped. Only one
        /// root's outputs are returned. Source nodes behind a root go through executeNode, but the
        /// root's own inputs are gathered with a simpler fold.
        /// </summary>
        public static FSharpMap<string, object> resolveRootNode(TalvadexRootEngine engine, FSharpMap<string, TalvadexNode> nodes, object context)
        {
            // Debug: Check if function is being called
            ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Resolving root node..."));
            // Debug: Log node types
            ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<FSharpFunc<string[], Unit>, TextWriter, Unit, Unit, string[]>("Node types in config: %A")).Invoke(SeqModule.ToArray(MapModule.Keys(engine.Config.NodeTypes)));
            // Debug: Log all nodes
            ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<FSharpFunc<string[], Unit>, TextWriter, Unit, Unit, string[]>("Nodes in graph: %A")).Invoke(SeqModule.ToArray(MapModule.Keys(nodes)));
            // Debug: Log root nodes (those with Root = true)
            ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<FSharpFunc<string[], Unit>, TextWriter, Unit, Unit, string[]>("Root nodes: %A")).Invoke(SeqModule.ToArray(MapModule.Keys(MapModule.Filter<string, TalvadexNode>(FuncConvert.FromFunc<string, TalvadexNode, bool>((id, node) => LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<FSharpOption<bool>>(node.Root, FSharpOption<bool>.Some(true))), nodes))));

            // Get all nodes marked as root
            var rootNodes = MapModule.Filter(FuncConvert.FromFunc<string, TalvadexNode, bool>((id, node) => LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<FSharpOption<bool>>(node.Root, FSharpOption<bool>.Some(true))), nodes);
            // Because of this guard, the Head at the end never meets an empty sequence. Results
            // are keyed by node id, so Head returns the map of the root whose id sorts first. With
            // roots "b" and "a", both run and the result for "a" is returned.
            if (MapModule.IsEmpty(rootNodes))
            {
                ExtraTopLevelOperators.PrintFormatLine(new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("No root nodes found"));
                // An empty map, rather than an exception, signals that no root node exists.
                return MapModule.Empty<string, object>();
            }

            // Execute all root nodes
            var results = MapModule.Map(FuncConvert.FromFunc<string, TalvadexNode, FSharpMap<string, object>>((id, node) =>
            {
                // Debug: Log node processing
                ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, Unit>>(
                  new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Processing root node: %s")).Invoke(node.Id);
                // Debug: Log node input data
                ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<FSharpMap<string, ControlValue>, Unit>>(
                  new PrintfFormat<FSharpFunc<FSharpMap<string, ControlValue>, Unit>, TextWriter, Unit, Unit, FSharpMap<string, ControlValue>>("Node input data: %A")).Invoke(node.InputData);
                // Debug: Log connections
                ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<FSharpMap<string, TalvadexConnection[]>, Unit>>(
                  new PrintfFormat<FSharpFunc<FSharpMap<string, TalvadexConnection[]>, Unit>, TextWriter, Unit, Unit, FSharpMap<string, TalvadexConnection[]>>("Node connections: %A")).Invoke(node.Connections);

                // Unlike executeNode, the type is found before the inputs are gathered, so an
                // unknown root type fails before any source runs.
                var nodeType = SeqModule.TryFind(
                  FuncConvert.FromFunc<NodeType, bool>(nt => nt.Type.Equals(node.Type, LanguagePrimitives.GenericEqualityComparer)),
                  MapModule.Values<string, NodeType>(engine.Config.NodeTypes));
                NodeType typeObj;

                // Found through the same Type match as executeNode, with the first match in Id
                // order.
                if (nodeType != null)
                {
                    // Debug: Log node type found
                    ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, Unit>>(
                      new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Found node type for %s")).Invoke(node.Id);
                    typeObj = nodeType.Value;
                }
                else
                {
                    // Debug: Log missing node type
                    ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, Unit>>(
                      new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Node type not found for %s")).Invoke(node.Id);
                    // The missing type is logged first, then an exception is raised, which ends
                    // the whole resolution.
                    typeObj = ExtraTopLevelOperators.PrintFormatToStringThenFail<FSharpFunc<TalvadexNodeType, NodeType>, NodeType>(new PrintfFormat<FSharpFunc<TalvadexNodeType, NodeType>, Unit, string, NodeType, TalvadexNodeType>("Node type %A not found")).Invoke(node.Type);
                }

                // Process inputs
                var inputData = ArrayModule.Fold(
                  FuncConvert.FromFunc<FSharpMap<string, ControlValue>, Tuple<string, ControlValue>, FSharpMap<string, ControlValue>>((acc, tupledArg) => MapModule.Add(tupledArg.Item1, tupledArg.Item2, acc)),
                  node.InputData,
                  // Collect values from connected source nodes
                  ArrayModule.Choose(
                    FuncConvert.FromFunc<FSharpOption<Tuple<string, ControlValue>>, FSharpOption<Tuple<string, ControlValue>>>(Operators.Identity),
                    ArrayModule.Collect(FuncConvert.FromFunc<Tuple<string, TalvadexConnection[]>, FSharpOption<Tuple<string, ControlValue>>[]>(tupledArg =>
                    {
                        // The fold that consumes these pairs only adds each one, with no merging.
                        // When several connections reach one port, the last in order wins and
                        // replaces the stored value. Stored 1 and connections yielding 2 then 3
                        // end as 3.
                        var key = tupledArg.Item1;
                        var connectionList = tupledArg.Item2;
                        return ArrayModule.Map(FuncConvert.FromFunc<TalvadexConnection, FSharpOption<Tuple<string, ControlValue>>>(conn =>
                          {
                              // Look up the source node
                              var sourceNodeOpt = MapModule.TryFind<string, TalvadexNode>(conn.NodeId, nodes);
                              // An unknown source id yields None, exactly as in executeNode.
                              if (sourceNodeOpt != null)
                              {
                                  // Log the connection
                                  FSharpFunc<string, string>.InvokeFast(
                                    ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, FSharpFunc<string, Unit>>>(
                                      new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string, string>>("Processing connection from %s to %s")),
                                    conn.NodeId, node.Id);

                                  // The source's own inputs are built by executeNode, so they do
                                  // get the merging fold.
                                  var sourceNode = sourceNodeOpt.Value;
                                  // Make sure the source node type is known
                                  var sourceNodeTypeOpt = SeqModule.TryFind(
                                    FuncConvert.FromFunc<NodeType, bool>(nt => nt.Type.Equals(sourceNode.Type, LanguagePrimitives.GenericEqualityComparer)),
                                    MapModule.Values(engine.Config.NodeTypes));
                                  // A source with an unregistered type throws here, before it is
                                  // executed.
                                  NodeType sourceNodeType = sourceNodeTypeOpt != null
                                    ? sourceNodeTypeOpt.Value
                                    : ExtraTopLevelOperators.PrintFormatToStringThenFail<FSharpFunc<TalvadexNodeType, NodeType>, NodeType>(
                                        new PrintfFormat<FSharpFunc<TalvadexNodeType, NodeType>, Unit, string, NodeType, TalvadexNodeType>("Source node type %A not found")).Invoke(sourceNode.Type);

                                  // Recurses into the source, which executes its own sources in
                                  // turn. As in executeNode, there is no caching and the graph
                                  // must have no cycle.
                                  var sourceValue = executeNode(engine, sourceNode, nodes, context);
                                  // Log result
                                  ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<FSharpMap<string, object>, Unit>>(
                                    new PrintfFormat<FSharpFunc<FSharpMap<string, object>, Unit>, TextWriter, Unit, Unit, FSharpMap<string, object>>("Connection result: %A")).Invoke(sourceValue);
                                  // The source output named by the connection's PortName becomes
                                  // the value for this root's port key.
                                  var targetValueOpt = MapModule.TryFind(conn.PortName, sourceValue);
                                  if (targetValueOpt != null)
                                  {
                                      var targetValue = targetValueOpt.Value;
                                      // As in executeNode, a ControlValue is passed on as is and
                                      // anything else is wrapped as an ObjectValue.
                                      if (targetValue is ControlValue cv)
                                          return FSharpOption<Tuple<string, ControlValue>>.Some(new Tuple<string, ControlValue>(key, cv));
                                      return FSharpOption<Tuple<string, ControlValue>>.Some(new Tuple<string, ControlValue>(key, ControlValue.NewObjectValue(targetValue)));
                                  }
                              }
                              // None is removed by the Choose above.
                              return null;
                          }),
                          connectionList);
                    }), ArrayModule.OfSeq(MapModule.ToSeq(node.Connections)))));

                // Log final input data
                ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<FSharpMap<string, ControlValue>, Unit>>(
                  new PrintfFormat<FSharpFunc<FSharpMap<string, ControlValue>, Unit>, TextWriter, Unit, Unit, FSharpMap<string, ControlValue>>("Final input data: %A")).Invoke(inputData);

                // Execute the node using the correct resolver
                if (typeObj.Resolver != null)
                {
                    // Log custom resolver
                    ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, Unit>>(
                      new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Using node resolver for %s")).Invoke(node.Id);

                    // This root's resolver result becomes its entry in results, keyed by its id.
                    return FSharpFunc<TalvadexNode, FSharpMap<string, ControlValue>>.InvokeFast(typeObj.Resolver.Value, node, inputData, typeObj, context);
                }
                else
                {
                    // Log default resolver
                    ExtraTopLevelOperators.PrintFormatLine<FSharpFunc<string, Unit>>(
                      new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Using default resolver for %s")).Invoke(node.Id);

                    // Falls back to the engine's nodeResolver with the gathered inputs and found
                    // type.
                    return FSharpFunc<TalvadexNode, FSharpMap<string, ControlValue>>.InvokeFast<NodeType, object, FSharpMap<string, object>>(engine.NodeResolver, node, inputData, typeObj, context);
                }
            }), rootNodes);

            // Return the first result
            return SeqModule.Head(MapModule.Values(results));
        }
        /// <summary>
        /// Returns whatever the selected resolver returns for this port type, input data and
        /// context.
        /// </summary>
        public static object resolvePort(TalvadexRootEngine engine, TalvadexPortType portType, FSharpMap<string, ControlValue> inputData, object context)
        {
            // Matches on the Type field rather than the Name key, so when two configs share a
            // type, the first in Name order is used.
            var portConfigOpt = SeqModule.TryFind(
              FuncConvert.FromFunc<PortType, bool>(p => p.Type.Equals(portType, LanguagePrimitives.GenericEqualityComparer)),
              MapModule.Values(engine.Config.PortTypes));
            // A missing port config and a config with no resolver both fall back to
            // engine.PortResolver.
            if (portConfigOpt != null)
            {
                var portConfig = portConfigOpt.Value;
                if (portConfig.Resolver != null)
                {
                    // The port config's own resolver takes precedence over the engine's.
                    return FSharpFunc<TalvadexPortType, FSharpMap<string, ControlValue>>.InvokeFast(portConfig.Resolver.Value, portType, inputData, context);
                }
                return FSharpFunc<TalvadexPortType, FSharpMap<string, ControlValue>>.InvokeFast(engine.PortResolver, portType, inputData, context);
            }
            return FSharpFunc<TalvadexPortType, FSharpMap<string, ControlValue>>.InvokeFast(engine.PortResolver, portType, inputData, context);
        }
        /// <summary>
        /// Sets one input port value on one node and returns a new node map. The map passed in is
        /// an immutable F# map and stays as it was.
        /// </summary>
        public static FSharpMap<string, TalvadexNode> updateNodeInput(
          TalvadexRootEngine engine,
          string nodeId,
          string portName,
          ControlValue value,
          FSharpMap<string, TalvadexNode> nodes)
        {
            // When nodeId is absent, the change function gets None and returns None, so the map is
            // returned without a new node. The new value replaces any existing one for portName;
            // no merging happens here.
            return MapModule.Change<string, TalvadexNode>(
              nodeId,
              FuncConvert.FromFunc<FSharpOption<TalvadexNode>, FSharpOption<TalvadexNode>>(nodeOpt => nodeOpt != null ? FSharpOption<TalvadexNode>.Some(
                new TalvadexNode(
                  nodeOpt.Value.Id,
                  nodeOpt.Value.Type,
                  nodeOpt.Value.Width,
                  nodeOpt.Value.X,
                  nodeOpt.Value.Y,
                  MapModule.Add<string, ControlValue>(
                    portName,
                    value,
                    nodeOpt.Value.InputData),
                  nodeOpt.Value.Connections,
                  nodeOpt.Value.Children,
                  nodeOpt.Value.Root)) : null),
              nodes);
        }
        /// <summary>
        /// Sets the whole connection list for one port of one node and returns a new node map.
        /// </summary>
        public static FSharpMap<string, TalvadexNode> updateNodeConnections(
          TalvadexRootEngine engine,
          string nodeId,
          string portName,
          TalvadexConnection[] connections,
          FSharpMap<string, TalvadexNode> nodes)
        {
            // The array replaces the port's existing connections instead of being appended. An
            // empty array keeps the key but leaves the port with nothing for executeNode to
            // collect. An unknown nodeId leaves the map as it was.
            return MapModule.Change<string, TalvadexNode>(
              nodeId,
              FuncConvert.FromFunc<FSharpOption<TalvadexNode>, FSharpOption<TalvadexNode>>(nodeOpt => nodeOpt != null ? FSharpOption<TalvadexNode>.Some(
                new TalvadexNode(
                  nodeOpt.Value.Id,
                  nodeOpt.Value.Type,
                  nodeOpt.Value.Width,
                  nodeOpt.Value.X,
                  nodeOpt.Value.Y,
                  nodeOpt.Value.InputData,
                  MapModule.Add<string, TalvadexConnection[]>(
                    portName,
                    connections,
                    nodeOpt.Value.Connections),
                  nodeOpt.Value.Children,
                  nodeOpt.Value.Root)) : null),
              nodes);
        }
        /// <summary>
        /// Returns true when a value from the source output port may feed the target input port. It
        /// throws, rather than returning false, when a node type or port cannot be found.
        /// </summary>
        public static bool validateConnection(
          TalvadexRootEngine engine,
          TalvadexNode sourceNode,
          TalvadexNode targetNode,
          string sourcePort,
          string targetPort)
        {
            // Node types are matched by their Type field, as in executeNode. An unknown type
            // raises an exception.
            var sourceNodeTypeOpt = SeqModule.TryFind(
              FuncConvert.FromFunc<NodeType, bool>(nt => nt.Type.Equals(sourceNode.Type, LanguagePrimitives.GenericEqualityComparer)),
              MapModule.Values(engine.Config.NodeTypes));
            NodeType sourceNodeType = sourceNodeTypeOpt != null
              ? sourceNodeTypeOpt.Value
              : ExtraTopLevelOperators.PrintFormatToStringThenFail<FSharpFunc<TalvadexNodeType, NodeType>, NodeType>(
                  new PrintfFormat<FSharpFunc<TalvadexNodeType, NodeType>, Unit, string, NodeType, TalvadexNodeType>("Source node type %A not found")).Invoke(sourceNode.Type);
            // The target's type is resolved the same way, with its own error message.
            var targetNodeTypeOpt = SeqModule.TryFind(
              FuncConvert.FromFunc<NodeType, bool>(nt => nt.Type.Equals(targetNode.Type, LanguagePrimitives.GenericEqualityComparer)),
              MapModule.Values(engine.Config.NodeTypes));
            NodeType targetNodeType = targetNodeTypeOpt != null
              ? targetNodeTypeOpt.Value
              : ExtraTopLevelOperators.PrintFormatToStringThenFail<FSharpFunc<TalvadexNodeType, NodeType>, NodeType>(
                  new PrintfFormat<FSharpFunc<TalvadexNodeType, NodeType>, Unit, string, NodeType, TalvadexNodeType>("Target node type %A not found")).Invoke(targetNode.Type);
            // Output ports are matched by Name within the source type's Outputs. Array.find throws
            // KeyNotFoundException when no output has that name.
            var sourcePortConfig = ArrayModule.Find(
              FuncConvert.FromFunc<PortType, bool>(p => string.Equals(p.Name, sourcePort)),
              sourceNodeType.Outputs);
            // Input ports are searched only in the target type's Inputs, and an unknown name
            // throws in the same way.
            var targetPortConfig = ArrayModule.Find(
              FuncConvert.FromFunc<PortType, bool>(p => string.Equals(p.Name, targetPort)),
              targetNodeType.Inputs);
            // Compatibility is decided by the target port alone: the source port's Type must
            // appear in the target's AllowedConnections, compared with F# structural equality. An
            // empty AllowedConnections accepts nothing.
            return ArrayModule.Contains(
              sourcePortConfig.Type,
              targetPortConfig.AllowedConnections);
        }
    }
}
