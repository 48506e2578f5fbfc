#!/usr/bin/python3
# STAND-IN for the two formula recognition models, whose weights can't be had here. Writes, with
# Debian's python3-onnx, tiny models with the inputs, outputs and layout RecognizeFormula reads:
# OUT/{encoder.onnx,decoder.onnx,tokenizer.json} (start token 2) and the same in OUT/mfr-1-5 (start
# token 1). The encoder measures the ink in 8 strips of the image (columns for the base model, rows
# for mfr-1-5); the decoder's next token at position p is the digit 0-9 of strip p's share of ink,
# then the end token, so each image gives its own text.
import json, os, sys
import onnx
from onnx import helper, TensorProto as T

STRIPS, VOCAB = 8, 16


def const(name, values, kind=T.INT64, dims=None):
    return helper.make_node("Constant", [], [name], value=helper.make_tensor(
        name + "_value", kind, [len(values)] if dims is None else dims, values))


def encoder(axis):
    nodes = [
        const("start", [0, 0, 0, 0]), const("end", [1, 1, 384, 384]),
        helper.make_node("Slice", ["pixel_values", "start", "end"], ["gray"]),
        const("one", [1.0], T.FLOAT, []), const("two", [2.0], T.FLOAT, []),
        helper.make_node("Sub", ["one", "gray"], ["dark2"]),
        helper.make_node("Div", ["dark2", "two"], ["dark"]),
        const("shape", [384, 384]),
        helper.make_node("Reshape", ["dark", "shape"], ["plane"]),
        const("axis", [axis]),
        helper.make_node("ReduceSum", ["plane", "axis"], ["profile"], keepdims=0),
        const("strips", [STRIPS, 384 // STRIPS]),
        helper.make_node("Reshape", ["profile", "strips"], ["grouped"]),
        const("inner", [1]),
        helper.make_node("ReduceSum", ["grouped", "inner"], ["ink"], keepdims=0),
        const("batch", [1, STRIPS]),
        helper.make_node("Reshape", ["ink", "batch"], ["encoder_hidden_states"]),
    ]
    graph = helper.make_graph(nodes, "encoder",
        [helper.make_tensor_value_info("pixel_values", T.FLOAT, [1, 3, 384, 384])],
        [helper.make_tensor_value_info("encoder_hidden_states", T.FLOAT, [1, STRIPS])])
    return graph


def decoder():
    nodes = [
        const("flat", [STRIPS]),
        helper.make_node("Reshape", ["encoder_hidden_states", "flat"], ["ink"]),
        helper.make_node("ReduceMax", ["ink"], ["most"], keepdims=1),
        const("tiny", [1e-6], T.FLOAT, []), const("ten", [10.0], T.FLOAT, []),
        const("nine", [9.0], T.FLOAT, []), const("five", [5.0], T.FLOAT, []),
        helper.make_node("Add", ["most", "tiny"], ["scale"]),
        helper.make_node("Div", ["ink", "scale"], ["share"]),
        helper.make_node("Mul", ["share", "ten"], ["tenths"]),
        helper.make_node("Floor", ["tenths"], ["level"]),
        helper.make_node("Min", ["level", "nine"], ["digit"]),
        helper.make_node("Add", ["digit", "five"], ["id"]),
        helper.make_node("Cast", ["id"], ["ids"], to=T.INT64),
        const("end", [2]),
        helper.make_node("Concat", ["ids", "end"], ["sequence"], axis=0),
        helper.make_node("Shape", ["input_ids"], ["length2"]),
        const("second", [1]),
        helper.make_node("Gather", ["length2", "second"], ["length"], axis=0),
        const("unit", [1]), const("last", [STRIPS]),
        helper.make_node("Sub", ["length", "unit"], ["position0"]),
        helper.make_node("Min", ["position0", "last"], ["position"]),
        helper.make_node("Gather", ["sequence", "position"], ["token"], axis=0),
        const("depth", [VOCAB]), const("values", [0.0, 10.0], T.FLOAT),
        helper.make_node("OneHot", ["token", "depth", "values"], ["logits"], axis=-1),
    ]
    graph = helper.make_graph(nodes, "decoder",
        [helper.make_tensor_value_info("input_ids", T.INT64, [1, "n"]),
         helper.make_tensor_value_info("encoder_hidden_states", T.FLOAT, [1, STRIPS])],
        [helper.make_tensor_value_info("logits", T.FLOAT, [1, VOCAB])])
    return graph


def write(folder, axis):
    os.makedirs(folder, exist_ok=True)
    for name, graph in (("encoder.onnx", encoder(axis)), ("decoder.onnx", decoder())):
        model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
        model.ir_version = 7
        onnx.checker.check_model(model)
        onnx.save(model, os.path.join(folder, name))
    vocab = {"<pad>": 0, "<s>": 1, "</s>": 2, "<unk>": 3, "<mask>": 4}
    vocab.update({str(digit): 5 + digit for digit in range(10)})
    with open(os.path.join(folder, "tokenizer.json"), "w", encoding="utf-8") as file:
        json.dump({"model": {"type": "BPE", "vocab": vocab}}, file)


write(sys.argv[1], 0)
write(os.path.join(sys.argv[1], "mfr-1-5"), 1)
