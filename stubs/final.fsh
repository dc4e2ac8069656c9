#version 330 core
// The stand-in engine's final composition shader: the scene colour, then the output.

uniform sampler2D primaryScene;
uniform vec2 invFrameSize;
uniform sampler2D glowParts;
uniform sampler2D bloomParts;

in vec2 texCoord;
out vec4 outColor;

float gnoise(vec3 p) {
	return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719))) * 43758.5453) * 2.0 - 1.0;
}

void main(void)
{
	vec4 color = texture(primaryScene, texCoord);
	color.a = 1.0;

	outColor = color;
	outColor.a = 1.0;
}
